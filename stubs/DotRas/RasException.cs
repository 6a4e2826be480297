// Stand-in for DotRas.RasException (an error returned by the Windows Remote Access API, carrying
// the RAS error code, e.g. 623 entry not found, 691 access denied, 711 RasMan not running).
using System;

namespace DotRas
{
    public class RasException : Exception
    {
        private readonly int errorCode;

        internal RasException(int errorCode, string message)
            : base(message)
        {
            this.errorCode = errorCode;
        }

        public int ErrorCode
        {
            get { return this.errorCode; }
        }
    }
}
