namespace AcsCore.MediaStreaming
{
    /// <summary>
    /// Diagnostic information that a stream reports with DiagnosticEventArgs.
    /// </summary>
    public class DiagnosticInfo
    {
    }
}
