/*
 * Event arguments carrying a single DiagnosticInfo value that is set once at construction.
 */
namespace AcsCore.MediaStreaming {
    using System;

    public class DiagnosticEventArgs : EventArgs {
        public DiagnosticEventArgs(DiagnosticInfo information) {
            this.Information = information;
        }

        public DiagnosticInfo Information { get; }
    }
}
