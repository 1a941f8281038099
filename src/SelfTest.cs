using System;
using System.IO;
using System.Windows.Forms;

namespace RalteNix
{
    internal static partial class SelfTest
    {
        static void Assert(bool condition, string name)
        {
            if (!condition) throw new Exception("Assert: " + name);
        }

        static void Reject(Action action, string name)
        {
            bool ok = false;
            try { action(); }
            catch (ArgumentException) { ok = true; }
            catch (InvalidDataException) { ok = true; }
            catch (FormatException) { ok = true; }
            Assert(ok, name);
        }
    }
}
