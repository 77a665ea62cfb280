/*
 * A timer slot that a driver may hold; only its disposal is used.
 */
using System;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTimer : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
