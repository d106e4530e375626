using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace AlbeRo.Logger
{
    /// <summary>
    ///  Hands out the loggers of AlbeRo's code.
    /// </summary>
    public static class FENBENOLogManager
    {
        /// <summary>
        ///  Returns a logger named after the class that calls this, as from its static field.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FENBENOLogger GetCurrentClassLogger()
        {
            return new FENBENOLogger(new StackFrame(1, false).GetMethod().DeclaringType.FullName);
        }
    }
}
