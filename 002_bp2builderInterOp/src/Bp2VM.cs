/*
 * Wraps a native virtual machine from bpplib_64.dll by holding its handle and forwarding compile,
 * execute, module read/write and callback registration calls through P/Invoke. The constructor
 * creates the VM from an optional printer's native handle, and the finalizer releases it. The
 * info, decode, debug-info and trace flags, the predefined symbols and the error/debug printers
 * are only stored in fields. They reach native code at the next compile or execute call. Each
 * compile first sets the line and local-variable info flags, then clears and re-adds the
 * predefined symbols, then compiles.
 */
using System;
using System.Runtime.InteropServices;

namespace bp2builder.InterOp
{
    public class Bp2VM
    {
        /// <summary>
        /// Pushes the PredefinedSymbols text to the VM as one symbol per line, in "NAME" or
        /// "NAME=VALUE" form. For example, "DEBUG\r\nLEVEL = 3" adds DEBUG with a null value and
        /// LEVEL with "3". The native list is cleared first, so symbols from an earlier compile do
        /// not remain.
        /// </summary>
        private void _applyPredefinedSymbols()
        {
            // Splits on each '\r' and each '\n' separately, and RemoveEmptyEntries drops the empty
            // piece between the two characters of a CRLF pair. Whitespace-only lines survive this
            // step but are trimmed to empty below and skipped.
            string[] symbols = this._predefinedSymbols.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            int len = symbols.Length;

            BppClearPredefinedSymbols(this._vm);

            for (int i = 0; i < len; i++)
            {
                string symbol = symbols[i].Trim();
                string value = null;
                int idx = symbol.IndexOf('=');

                // Uses idx > 0 rather than >= 0, so a line that starts with '=' is not split. For
                // example, "=5" becomes the name "=5" with a null value. "A=" yields the value ""
                // rather than null.
                if (idx > 0)
                {
                    value = symbol.Substring(idx + 1).Trim();
                    symbol = symbol.Substring(0, idx).Trim();
                }

                if (symbol.Length != 0)
                {
                    BppAddPredefinedSymbol(this._vm, symbol, value);
                }
            }

        }

        /// <summary>
        /// Must not be null, because _applyPredefinedSymbols calls Split on it at every compile.
        /// The default empty string yields no entries, so only the clear runs.
        /// </summary>
        private string _predefinedSymbols = "";

        [DllImport(dllname, EntryPoint = "Bpp_CreateVM")]
        private static extern IntPtr CreateVM(IntPtr pPrinter);
        [DllImport(dllname, EntryPoint = "Bpp_ReleaseVM")]
        private static extern bool ReleaseVM(IntPtr pVM);
        [DllImport(dllname, EntryPoint = "Bpp_ClearPredefinedSymbols")]
        private static extern void BppClearPredefinedSymbols(IntPtr pVM);
        [DllImport(dllname, EntryPoint = "Bpp_AddPredefinedSymbolW", CharSet = CharSet.Unicode)]
        private static extern bool BppAddPredefinedSymbol(IntPtr pVM, 
            string pcszSymbolName,
            string pcszSymbolValue);
        [DllImport(dllname, EntryPoint = "Bpp_CompileFileW", CharSet = CharSet.Unicode)]
        private static extern bool BppCompileFile(IntPtr pVM, 
            string pcszFileName,
            bool bShowInfo, bool bDecode, 
            IntPtr pErrPrinter, IntPtr pDbgPrinter);
        [DllImport(dllname, EntryPoint = "Bpp_CompileTextW", CharSet = CharSet.Unicode)]
        private static extern bool BppCompileText(IntPtr pVM,
            string pcszSrc,
            bool bShowInfo, bool bDecode,
            IntPtr pErrPrinter, IntPtr pDbgPrinter);
        [DllImport(dllname, EntryPoint = "Bpp_ExecuteW", CharSet = CharSet.Unicode)]
        private static extern bool BppExecute(IntPtr pVM, 
            string pcszFuncName,
            int iArgc,
            [In, Out]
            string[] ppcszArgv, bool bTrace, 
            IntPtr pErrPrinter, IntPtr pDbgPrinter);
        [DllImport(dllname, EntryPoint = "Bpp_WriteModuleW", CharSet = CharSet.Unicode)]
        private static extern bool BppWriteModule(IntPtr pVM,
            string pcszFileName);
        [DllImport(dllname, EntryPoint = "Bpp_ReadModuleW", CharSet = CharSet.Unicode)]
        private static extern bool BppReadModule(IntPtr pVM,
            string pcszFileName);
        [DllImport(dllname, EntryPoint = "Bpp_GetIntResult")]
        private static extern int BppGetIntResult(IntPtr pVM);
        [DllImport(dllname, EntryPoint = "Bpp_Reinit")]
        private static extern void BppReinit(IntPtr pVM);

        /// <summary>
        /// Callback shapes that native code invokes through the Set*Func methods below. Each
        /// receives the VM handle. LineChangedDelegate also gets the file name as a raw pointer
        /// that the callee must marshal itself.
        /// </summary>
        public delegate bool DbgWaitDelegate(IntPtr pVM);
        public delegate bool BreakRequestDelegate(IntPtr pVM);
        public delegate bool LineChangedDelegate(IntPtr pVM,
            IntPtr pcszFName, int lineNumber);


        [DllImport(dllname, EntryPoint = "Bpp_SetDbgWaitProc")]
        private static extern IntPtr BppSetDbgWaitProc(IntPtr pVM, DbgWaitDelegate dbgWaitProc);
        [DllImport(dllname, EntryPoint = "Bpp_SetBreakRequestProc")]
        private static extern IntPtr BppSetBreakRequestProc(IntPtr pVM, BreakRequestDelegate breakRequestProc);
        [DllImport(dllname, EntryPoint = "Bpp_SetLineChangedProc")]
        private static extern IntPtr BppSetLineChangedProc(IntPtr pVM,
            LineChangedDelegate lineChangedProc);
        [DllImport(dllname, EntryPoint = "Bpp_SetCurrentInput")]
        private static extern IntPtr BppSetCurrentInput(IntPtr pVM, IntPtr pInput);
        [DllImport(dllname, EntryPoint = "Bpp_SetGenerateLineInfo")]
        private static extern void BppSetGenerateLineInfo(IntPtr pVM, bool bGenInfo);
        [DllImport(dllname, EntryPoint = "Bpp_SetGenerateLocalVarInfo")]
        private static extern void BppSetGenerateLocalVarInfo(IntPtr pVM, bool bGenInfo);
        [DllImport(dllname, EntryPoint = "Bpp_GetEnvW", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        private static extern string BppGetEnv(string pcszName);
        [DllImport(dllname, EntryPoint = "Bpp_SetEnvW", CharSet = CharSet.Unicode)]
        private static extern void BppSetEnv(string pcszName,
            string pcszValue);

        [DllImport(dllname, EntryPoint = "Bpp_Cancel")]
        private static extern void BppCancel(IntPtr pVM);

        /// <summary>
        /// Shared by every DllImport above, so each entry point is resolved from this one library.
        /// </summary>
        private const string dllname = "bpplib_64.dll";

        private Bp2Printer _defaultPrinter;
        private Bp2Printer _errorPrinter;
        private Bp2Printer _debugPrinter;
        private Bp2Input _currentInput;

        /// <summary>
        /// Native VM handle from CreateVM. It is passed to every instance call and released only in
        /// the finalizer.
        /// </summary>
        private IntPtr _vm;
        private bool _showInfo = false;
        private bool _genDebugInfo = false;
        private bool _showDecode = false;
        private bool _trace = false;

        /// <summary>
        /// Holding the delegates in fields keeps a managed reference to each one for as long as
        /// this object lives, while native code may still call it.
        /// </summary>
        private DbgWaitDelegate _dbgWaitFunc = null;
        private BreakRequestDelegate _breakRequestFunc = null;
        private LineChangedDelegate _lineChangedFunc = null;

        /// <summary>
        /// A null printer passes IntPtr.Zero to CreateVM. DefaultPrinter can't be changed later.
        /// </summary>
        public Bp2VM(Bp2Printer printer)
        {
            IntPtr pPrinter = IntPtr.Zero;

            _defaultPrinter = printer;

            if (printer != null)
            {
                pPrinter = printer.NativePrinter;
            }

            _vm = CreateVM(pPrinter);
        }

        /// <summary>
        /// The handle is released only here, so its release time follows garbage collection of this
        /// object.
        /// </summary>
        ~Bp2VM()
        {
            ReleaseVM(_vm);
        }

        /// <summary>
        /// Resolves the debug and error printers to native pointers, with null giving IntPtr.Zero.
        /// It then applies the debug-info flags and symbols, and compiles the file with the current
        /// ShowInfo and ShowDecode. Printer or flag changes made after this call affect only later
        /// calls.
        /// </summary>
        public bool CompileFile(string fileName)
        {
            IntPtr pDbgPrinter = IntPtr.Zero;
            if (_debugPrinter != null)
            {
                pDbgPrinter = _debugPrinter.NativePrinter;
            }

            IntPtr pErrPrinter = IntPtr.Zero;
            if (_errorPrinter != null)
            {
                pErrPrinter = _errorPrinter.NativePrinter;
            }

            // One GenerateDebugInfo setting drives both line info and local-variable info. They
            // must be set before compiling to affect the generated code.
            BppSetGenerateLineInfo(_vm, _genDebugInfo);
            BppSetGenerateLocalVarInfo(_vm, _genDebugInfo);

            // Runs before each compile, so edits to PredefinedSymbols between compiles are picked
            // up.
            this._applyPredefinedSymbols();

            return BppCompileFile(_vm, fileName, this._showInfo, this._showDecode, pErrPrinter, pDbgPrinter);
        }

        /// <summary>
        /// Follows the same steps as CompileFile but compiles src as source text instead of reading
        /// a file.
        /// </summary>
        public bool CompileText(string src)
        {
            IntPtr pDbgPrinter = IntPtr.Zero;
            if (_debugPrinter != null)
            {
                pDbgPrinter = _debugPrinter.NativePrinter;
            }

            IntPtr pErrPrinter = IntPtr.Zero;
            if (_errorPrinter != null)
            {
                pErrPrinter = _errorPrinter.NativePrinter;
            }

            BppSetGenerateLineInfo(_vm, _genDebugInfo);
            BppSetGenerateLocalVarInfo(_vm, _genDebugInfo);

            this._applyPredefinedSymbols();

            return BppCompileText(_vm, src, this._showInfo, this._showDecode, pErrPrinter, pDbgPrinter);
        }

        /// <summary>
        /// A null or empty funcName falls back to "main", and a null args gives argc 0. For
        /// example, Execute() runs "main" with no arguments. Any exception from the native call is
        /// caught, its message goes to ErrorPrinter when one is set, and the method returns false.
        /// </summary>
        public bool Execute(string funcName, string[] args)
        {
            if (funcName == null || funcName == "")
            {
                funcName = "main";
            }

            int argc = 0;

            if (args != null)
            {
                argc = args.Length;
            }

            IntPtr pDbgPrinter = IntPtr.Zero;
            if (_debugPrinter != null)
            {
                pDbgPrinter = _debugPrinter.NativePrinter;
            }

            IntPtr pErrPrinter = IntPtr.Zero;
            if (_errorPrinter != null)
            {
                pErrPrinter = _errorPrinter.NativePrinter;
            }

            try
            {
                // args is marshaled [In, Out], so native code may write strings back into the
                // caller's array. argc is always args.Length.
                return BppExecute(_vm, funcName, argc, args, this._trace, pErrPrinter, pDbgPrinter);
            }
            catch (AccessViolationException ex)
            {
                if (ErrorPrinter != null)
                {
                    ErrorPrinter.DoPrint(ex.Message);
                }
            }
            catch (System.Exception ex)
            {
                if (ErrorPrinter != null)
                {
                    ErrorPrinter.DoPrint(ex.Message);
                }
            }

            return false;
        }

        public bool Execute(string funcName)
        {
            return Execute(funcName, null);
        }

        public bool Execute(string[] args)
        {
            return Execute(null, args);
        }

        public bool Execute()
        {
            return Execute(null, null);
        }

        /// <summary>
        /// Runs "main" with no arguments and discards the success flag, for callers that need a
        /// void method.
        /// </summary>
        public void voidExec()
        {
            Execute();
        }

        public bool WriteModule(string fileName)
        {
            return BppWriteModule(this._vm, fileName);
        }

        public bool ReadModule(string fileName)
        {
            return BppReadModule(this._vm, fileName);
        }

        public void Reinit()
        {
            BppReinit(this._vm);
        }

        /// <summary>
        /// Reads the value from the VM on every get; nothing is cached on the managed side.
        /// </summary>
        public int IntResult
        {
            get
            {
                return BppGetIntResult(this._vm);
            }
        }

        public Bp2Printer DefaultPrinter
        {
            get
            {
                return _defaultPrinter;
            }
        }

        /// <summary>
        /// Setting this only stores the printer. Its native pointer is read at the next
        /// CompileFile, CompileText or Execute.
        /// </summary>
        public Bp2Printer DebugPrinter
        {
            get
            {
                return _debugPrinter;
            }
            set
            {
                _debugPrinter = value;
            }
        }
        public Bp2Printer ErrorPrinter
        {
            get
            {
                return _errorPrinter;
            }
            set
            {
                _errorPrinter = value;
            }
        }

        /// <summary>
        /// Passed as bShowInfo to both compile calls only.
        /// </summary>
        public bool ShowInfo
        {
            get
            {
                return _showInfo;
            }
            set
            {
                _showInfo = value;
            }
        }

        /// <summary>
        /// Applied to the VM at the start of each compile, not when set.
        /// </summary>
        public bool GenerateDebugInfo
        {
            get
            {
                return _genDebugInfo;
            }
            set
            {
                _genDebugInfo = value;
            }
        }

        /// <summary>
        /// Passed as bDecode to compile calls only; Execute ignores it.
        /// </summary>
        public bool ShowDecode
        {
            get
            {
                return _showDecode;
            }
            set
            {
                _showDecode = value;
            }
        }

        /// <summary>
        /// Passed only to Execute as bTrace.
        /// </summary>
        public bool Trace
        {
            get
            {
                return _trace;
            }
            set
            {
                _trace = value;
            }
        }

        /// <summary>
        /// Newline-separated "NAME" or "NAME=VALUE" lines, which _applyPredefinedSymbols parses at
        /// each compile.
        /// </summary>
        public string PredefinedSymbols
        {
            get
            {
                return _predefinedSymbols;
            }
            set
            {
                _predefinedSymbols = value;
            }
        }

        /// <summary>
        /// Unlike the printers, the input is pushed to the VM right away. The managed reference is
        /// kept in _currentInput, and a null input sends IntPtr.Zero.
        /// </summary>
        public void SetCurrentInput(Bp2Input inp)
        {
            IntPtr pInput = IntPtr.Zero;

            _currentInput = inp;

            if (inp != null)
            {
                pInput = _currentInput.NativeInput;
            }

            BppSetCurrentInput(_vm, pInput);
        }

        /// <summary>
        /// Stores the delegate before registering it so the field already references it when native
        /// code receives it. The IntPtr returned by the native setter is discarded.
        /// </summary>
        public void SetDbgWaitFunc(DbgWaitDelegate waitFunc)
        {
            _dbgWaitFunc = waitFunc;
            BppSetDbgWaitProc(this._vm, this._dbgWaitFunc);
        }

        /// <summary>
        /// Follows the same steps as SetDbgWaitFunc for the break-request callback.
        /// </summary>
        public void SetBreakRequestFunc(BreakRequestDelegate breakRequestFunc)
        {
            _breakRequestFunc = breakRequestFunc;
            BppSetBreakRequestProc(this._vm, this._breakRequestFunc);
        }

        /// <summary>
        /// Follows the same steps for the line-changed callback, which receives the file name
        /// pointer and line number.
        /// </summary>
        public void SetLineChangedFunc(LineChangedDelegate lineChangedFunc)
        {
            _lineChangedFunc = lineChangedFunc;
            BppSetLineChangedProc(this._vm, this._lineChangedFunc);
        }

        /// <summary>
        /// Forwards to Bpp_Cancel with this VM's handle and reports no result.
        /// </summary>
        public void Cancel()
        {
            BppCancel(this._vm);
        }

        /// <summary>
        /// Static and takes no VM handle, so it reads the library-level environment shared by all
        /// instances. The wide-string result is marshaled back as a managed string.
        /// </summary>
        public static string getEnv(string name)
        {
            return BppGetEnv(name);
        }

        /// <summary>
        /// Like getEnv, acts on the library-level environment rather than one VM.
        /// </summary>
        public static void setEnv(string name, string val)
        {
            BppSetEnv(name, val);
        }
    }
}
