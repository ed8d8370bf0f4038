using System;
using System.IO;
using System.Runtime.InteropServices;

namespace bp2builder.InterOp
{

    public class Bp2Input
    {

        delegate int ReadDelegate();

        private TextReader  _reader;

        /// <summary>
        /// Kept in a field so the garbage collector can't reclaim the delegate while native code
        /// holds its function pointer.
        /// </summary>
        private ReadDelegate _readFunc;
        private IntPtr      _nativeInput;

        public Bp2Input(TextReader reader)
        {
            _reader = reader;
            _readFunc = _reader.Read;
            _nativeInput = Marshal.GetFunctionPointerForDelegate(_readFunc);
        }

        public IntPtr NativeInput
        {
            get
            {
                return _nativeInput;
            }
        }
    }
}
