using System;

namespace irdb
{
    public class Util
    {
        /// <summary>
        /// True when the Mono runtime runs the code.
        /// </summary>
        public static bool IsRunningOnMono()
        {
            return Type.GetType("Mono.Runtime") != null;
        }
    }
}
