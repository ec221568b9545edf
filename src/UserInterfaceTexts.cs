/*
 * Declares one static string-to-int dictionary that is visible only inside the assembly.
 */
using System.Collections.Generic;

namespace Mivatix.Gps
{
    class UserInterfaceTexts
    {
        internal static Dictionary<string, int> el;
    }
}
