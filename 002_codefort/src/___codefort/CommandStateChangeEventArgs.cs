/*
 * Holds the command id and enable flag that the browser's command-state callback forwards to
 * CommandStateChanged handlers.
 */
namespace ___codefort
{
    using System;

    public sealed class CommandStateChangeEventArgs : EventArgs
    {
        private long command;
        private bool enable;

        public CommandStateChangeEventArgs(long command, ref bool enable) : base()
        {
            this.command = command;
            this.enable = enable;
        }
    }
}
