namespace PrivoTix.Launcher.Services;

/// <summary>An error whose text is written for the person using the launcher, shown to them as it is.</summary>
internal sealed class UserFacingException(string message) : Exception(message);
