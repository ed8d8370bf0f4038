using System;
using System.IO;
using System.Runtime.InteropServices;

namespace bp2builder.InterOp
{

    public class Bp2Printer
    {

        delegate void PrintDelegate(
            [MarshalAs(UnmanagedType.LPWStr)]
            string text
        );

        private TextWriter  _writer;

        /// <summary>
        /// Kept in a field so the garbage collector can't reclaim the delegate while native code
        /// holds its function pointer.
        /// </summary>
        private PrintDelegate _printFunc;
        private IntPtr      _nativePrinter;

        public Bp2Printer(TextWriter writer)
        {
            _writer = writer;
            _printFunc = DoPrint;
            _nativePrinter = Marshal.GetFunctionPointerForDelegate(_printFunc);
        }

        public IntPtr NativePrinter
        {
            get
            {
                return _nativePrinter;
            }
        }

        public virtual void DoPrint(string text)
        {
            _writer.Write(text);
        }
    }
}
