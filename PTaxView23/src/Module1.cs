/*
 * Defines the return-system enum that the loader and client code switch on, plus the current
 * two-digit year as text.
 */
using Microsoft.VisualBasic.CompilerServices;

namespace PTaxView23
{
    [StandardModule]
    public sealed class Module1
    {
        public enum SysType 
        {
            Individual=0,
            Fiduciary,
            Partnership,
            Corporation,
            SCorporation
        }        

        public const string sCurYear = "23";
    }
}
