/// <summary>
/// The window-message ids (uMsg of a window procedure) that NativeMethods.MessageHandler receives.
/// No message is named by the code; a message arrives as its numeric value.
/// </summary>
public enum WindowMessage : uint
{
}
