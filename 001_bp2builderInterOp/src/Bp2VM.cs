/*
 * Wraps one native virtual machine from the bpplibu_64 library: the constructor creates a VM
 * handle, every instance call passes that handle, and the finalizer releases it. Compiling first
 * pushes the debug-info flags and the parsed predefined symbols into the VM, then compiles a file
 * or a source string. Printers, flags and symbols are read from fields when a compile or execute
 * call starts, so they must be set before that call. Execute runs a named function with string
 * arguments and turns exceptions into a false result. Callback delegates and the current input are
 * kept in fields while native code holds them.
 */
using System;
using System.Runtime.InteropServices;

namespace bp2builder.InterOp
{

    public class Bp2VM
    {

        /// <summary>
        /// Native callback type that receives the VM pointer; the Set...Func methods keep each
        /// instance in a field so the delegate is not collected while only native code refers to
        /// it.
        /// </summary>
        public delegate bool DbgWaitDelegate(
            IntPtr pVM
        );

        public delegate bool BreakRequestDelegate(
            IntPtr pVM
        );

        /// <summary>
        /// The file name arrives as a raw native pointer, so a handler has to marshal it to a
        /// string itself.
        /// </summary>
        public delegate bool LineChangedDelegate(
            IntPtr pVM,
            IntPtr pcszFName,
            Int32 lineNumber
        );

        /// <summary>
        /// Every entry point below is resolved from this one library name.
        /// </summary>
        const string dllname = "bpplibu_64.dll";
 
        /// <summary>
        /// Takes the native printer pointer, or IntPtr.Zero when there is none, and returns the
        /// handle kept in _vm.
        /// </summary>
        [DllImport(dllname,
            EntryPoint = "Bpp_CreateVM")]
        extern static IntPtr
        CreateVM(
            IntPtr pPrinter
        );

        [DllImport(dllname,
            EntryPoint = "Bpp_ReleaseVM")]
        extern static bool
        ReleaseVM(
            IntPtr pVM
        );

        [DllImport(dllname,
            EntryPoint = "Bpp_ClearPredefinedSymbols")]
        extern static void
        BppClearPredefinedSymbols(
            IntPtr pVM
        );

        /// <summary>
        /// The Unicode charset marshals strings as UTF-16, matching the W-suffixed entry points.
        /// </summary>
        [DllImport(dllname,
            EntryPoint = "Bpp_AddPredefinedSymbolW",
            CharSet = CharSet.Unicode)]
        extern static bool
        BppAddPredefinedSymbol(
            IntPtr pVM,
            string pcszSymbolName,
            string pcszSymbolValue
        );

        [DllImport(dllname,
            EntryPoint = "Bpp_CompileFileW",
            CharSet = CharSet.Unicode)]
        extern static bool
        BppCompileFile(
            IntPtr pVM,
            string pcszFileName,
            bool bShowInfo,
            bool bDecode,
            IntPtr pErrPrinter,
            IntPtr pDbgPrinter
        );

        [DllImport(dllname,
            EntryPoint = "Bpp_CompileTextW",
            CharSet = CharSet.Unicode)]
        extern static bool
        BppCompileText(
            IntPtr pVM,
            string pcszSrc,
            bool bShowInfo,
            bool bDecode,
            IntPtr pErrPrinter,
            IntPtr pDbgPrinter
        );

        /// <summary>
        /// iArgc is taken from the array length, and the array is marshalled in both directions.
        /// </summary>
        [DllImport(dllname,
            EntryPoint = "Bpp_ExecuteW",
            CharSet = CharSet.Unicode)]
        extern static bool
        BppExecute(
            IntPtr pVM,
            string pcszFuncName,
            int    iArgc,
            [In, Out]
            string[] ppcszArgv,
            bool bTrace,
            IntPtr pErrPrinter,
            IntPtr pDbgPrinter
        );

        [DllImport(dllname,
            EntryPoint = "Bpp_WriteModuleW",
            CharSet = CharSet.Unicode)]
        extern static bool
        BppWriteModule(
            IntPtr pVM,
            string pcszFileName
        );

        [DllImport(dllname,
            EntryPoint = "Bpp_ReadModuleW",
            CharSet = CharSet.Unicode)]
        extern static bool
        BppReadModule(
            IntPtr pVM,
            string pcszFileName
        );

        [DllImport(dllname,
            EntryPoint = "Bpp_GetIntResult")]
        extern static int
        BppGetIntResult(
            IntPtr pVM
        );
        
        [DllImport(dllname,
            EntryPoint = "Bpp_Reinit")]
        extern static void
        BppReinit(
            IntPtr pVM
        );

        /// <summary>
        /// The three Set...Proc calls return an IntPtr, which the wrappers below discard.
        /// </summary>
        [DllImport(dllname,
            EntryPoint = "Bpp_SetDbgWaitProc")]
        extern static IntPtr
        BppSetDbgWaitProc(
            IntPtr pVM,
            DbgWaitDelegate dbgWaitProc
        );

        [DllImport(dllname,
            EntryPoint = "Bpp_SetBreakRequestProc")]
        extern static IntPtr
        BppSetBreakRequestProc(
            IntPtr pVM,
            BreakRequestDelegate breakRequestProc
        );

        [DllImport(dllname,
            EntryPoint = "Bpp_SetLineChangedProc")]
        extern static IntPtr
        BppSetLineChangedProc(
            IntPtr pVM,
            LineChangedDelegate lineChangedProc
        );

        [DllImport(dllname,
           EntryPoint = "Bpp_SetCurrentInput")]
        extern static IntPtr
        BppSetCurrentInput(
            IntPtr pVM,
            IntPtr pInput
        );

        [DllImport(dllname,
            EntryPoint = "Bpp_SetGenerateLineInfo")]
        extern static void
        BppSetGenerateLineInfo(
            IntPtr pVM,
            bool bGenInfo
        );

        [DllImport(dllname,
            EntryPoint = "Bpp_SetGenerateLocalVarInfo")]
        extern static void
        BppSetGenerateLocalVarInfo(
            IntPtr pVM,
            bool bGenInfo
        );

        /// <summary>
        /// The result is converted from a wide-character pointer into a managed string.
        /// </summary>
        [DllImport(dllname,
            EntryPoint = "Bpp_GetEnvW",
            CharSet = CharSet.Unicode)]
        [return: MarshalAs(
            UnmanagedType.LPWStr)]
        extern static string
        BppGetEnv(
            string pcszName
        );

        /// <summary>
        /// Like Bpp_GetEnvW, this takes no VM handle, so the static wrappers can call it without an
        /// instance.
        /// </summary>
        [DllImport(dllname,
            EntryPoint = "Bpp_SetEnvW",
            CharSet = CharSet.Unicode)]
        extern static void
        BppSetEnv(
            string pcszName,
            string pcszValue
        );

        [DllImport(dllname,
            EntryPoint = "Bpp_Cancel")]
        extern static void
        BppCancel(
            IntPtr pVM
        );

        /// <summary>
        /// Its native pointer was handed to CreateVM, and the field keeps the managed object
        /// referenced.
        /// </summary>
        private Bp2Printer  _defaultPrinter;
        /// <summary>
        /// The error and debug printers are optional, and their native pointers are fetched anew on
        /// each compile or execute call.
        /// </summary>
        private Bp2Printer  _errorPrinter;
        private Bp2Printer  _debugPrinter;
        /// <summary>
        /// Holds the input whose native pointer was last handed to the VM.
        /// </summary>
        private Bp2Input    _currentInput;

        /// <summary>
        /// Set once in the constructor and passed to every instance entry point.
        /// </summary>
        private IntPtr      _vm;
        private bool        _showInfo;
        private bool        _genDebugInfo;
        private bool        _showDecode;
        private bool        _trace;
        /// <summary>
        /// Text of symbol lines in the form NAME=VALUE; the empty default defines no symbols.
        /// </summary>
        private string      _predefinedSymbols="";

        private DbgWaitDelegate     _dbgWaitFunc;
        private BreakRequestDelegate _breakRequestFunc;
        private LineChangedDelegate _lineChangedFunc;

        /// <summary>
        /// A null printer is passed on as IntPtr.Zero.
        /// </summary>
        public Bp2VM(Bp2Printer printer)
        {
            IntPtr pPrinter = IntPtr.Zero;

            _defaultPrinter = printer;

            if (printer != null)
                pPrinter = printer.NativePrinter;

            _vm = CreateVM(
                pPrinter
            );
        }

        /// <summary>
        /// The class has no Dispose method, so the native VM is released only when the garbage
        /// collector finalizes this object, and the result of the release is ignored.
        /// </summary>
        ~Bp2VM()
        {
            ReleaseVM(
                _vm
            );
        }

        /// <summary>
        /// Rebuilds the VM's symbol table from PredefinedSymbols. Example: "A=1\n B \n=x" gives A
        /// with value "1", B with a null value, and "=x" with a null value, because an '=' at index
        /// 0 is not a separator.
        /// </summary>
        void _applyPredefinedSymbols()
        {
            // Splits on each '\r' and '\n' separately and drops empty pieces, so CRLF, LF and
            // blank lines all work.
            String[] lines = _predefinedSymbols.Split("\r\n".ToCharArray(),
                StringSplitOptions.RemoveEmptyEntries);
            int nLines = lines.Length;

            // The table is cleared first, so symbols removed from the text do not carry over into
            // the next compile.
            BppClearPredefinedSymbols(
                _vm
            );

            for (int i=0; i<nLines; i++) {
                string name  = lines[i].Trim();
                string value = null;
                int iEq = name.IndexOf('=');

                // Only the first '=' separates, so "A=b=c" gives the name A and the value "b=c".
                if (iEq > 0) {
                    value = name.Substring(iEq + 1).Trim();
                    name = name.Substring(0, iEq).Trim();
                }

                // A line of only spaces trims to an empty name and is skipped.
                if (name.Length == 0)
                    continue;

                // The result is ignored, so a rejected symbol does not stop the loop or the
                // compile.
                BppAddPredefinedSymbol(
                    _vm,
                    name,
                    value
                );
            }
        }

        /// <summary>
        /// Returns the native compile result, using whatever flags, printers and symbols are set at
        /// the moment of the call.
        /// </summary>
        public bool CompileFile(string fileName)
        {
            IntPtr pDbgPrinter = IntPtr.Zero;
            IntPtr pErrPrinter = IntPtr.Zero;

            if (_debugPrinter != null)
                pDbgPrinter = _debugPrinter.NativePrinter;

            if (_errorPrinter != null)
                pErrPrinter = _errorPrinter.NativePrinter;

            // The single GenerateDebugInfo flag drives both line info and local-variable info.
            BppSetGenerateLineInfo(_vm, _genDebugInfo);
            BppSetGenerateLocalVarInfo(_vm, _genDebugInfo);

            _applyPredefinedSymbols();

            return BppCompileFile(
                _vm,
                fileName,
                _showInfo,
                _showDecode,
                pErrPrinter,
                pDbgPrinter
            );
        }

        /// <summary>
        /// Follows the same steps as CompileFile but hands the source text over directly.
        /// </summary>
        public bool CompileText(string src)
        {
            IntPtr pDbgPrinter = IntPtr.Zero;
            IntPtr pErrPrinter = IntPtr.Zero;

            if (_debugPrinter != null)
                pDbgPrinter = _debugPrinter.NativePrinter;

            if (_errorPrinter != null)
                pErrPrinter = _errorPrinter.NativePrinter;

            BppSetGenerateLineInfo(_vm, _genDebugInfo);
            BppSetGenerateLocalVarInfo(_vm, _genDebugInfo);

            _applyPredefinedSymbols();

            return BppCompileText(
                _vm,
                src,
                _showInfo,
                _showDecode,
                pErrPrinter,
                pDbgPrinter
            );
        }

        /// <summary>
        /// Runs funcName with args, passing the current Trace flag and printers, and returns false
        /// when the call throws.
        /// </summary>
        public bool Execute(string funcName, string[] args)
        {
            // A null or empty name falls back to "main".
            if (funcName == null || funcName == "")
                funcName = "main";

            int   iArgc = 0;

            // When args is null, a count of 0 and a null array are passed.
            if (args != null)
                iArgc = args.Length;

            IntPtr pDbgPrinter = IntPtr.Zero;
            IntPtr pErrPrinter = IntPtr.Zero;

            if (_debugPrinter != null)
                pDbgPrinter = _debugPrinter.NativePrinter;

            if (_errorPrinter != null)
                pErrPrinter = _errorPrinter.NativePrinter;

            // Native faults and marshalling errors are reported through ErrorPrinter, when set, and turned
            // into a false result instead of propagating.
            try
            {
                return BppExecute(
                    _vm,
                    funcName,
                    iArgc,
                    args,
                    _trace,
                    pErrPrinter,
                    pDbgPrinter
                );
            }
            catch (AccessViolationException e)
            {
                // Both handlers do the same thing: print the message if an error printer is set,
                // then fall through to return false.
                if (ErrorPrinter != null)
                    ErrorPrinter.DoPrint(e.Message);
            }
            catch (Exception e)
            {
                if (ErrorPrinter != null)
                    ErrorPrinter.DoPrint(e.Message);
            }
            // Reached only after one of the handlers has run.
            return false;
        }

        /// <summary>
        /// The overloads below fill in null for whichever of the name and the arguments is left
        /// out.
        /// </summary>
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
        /// Runs "main" with no arguments and discards the result.
        /// </summary>
        public void voidExec()
        {
            Execute();
        }

        /// <summary>
        /// Writes the VM's module to fileName and returns the native result; no printers are
        /// involved.
        /// </summary>
        public bool WriteModule(string fileName)
        {
            return BppWriteModule(
                _vm,
                fileName
            );
        }

        /// <summary>
        /// Loads a module from fileName into the VM and returns the native result.
        /// </summary>
        public bool ReadModule(string fileName)
        {
            return BppReadModule(
                _vm,
                fileName
            );
        }

        /// <summary>
        /// Forwards directly to the native reinitialisation of this VM.
        /// </summary>
        public void Reinit()
        {
            BppReinit(
                _vm
            );
        }

        /// <summary>
        /// Each read queries the native VM, so the value is not cached.
        /// </summary>
        public Int32 IntResult
        {
            get
            {
                return BppGetIntResult(
                    _vm
                );
            }
        }

        /// <summary>
        /// Read-only because this printer is given to the native VM only in the constructor.
        /// </summary>
        public Bp2Printer DefaultPrinter
        {
            get
            {
                return _defaultPrinter;
            }
        }

        /// <summary>
        /// A new value takes effect on the next compile or execute call; null passes IntPtr.Zero.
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

        /// <summary>
        /// Besides being passed natively, this printer also receives the exception messages caught
        /// in Execute.
        /// </summary>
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
        /// Passed as bShowInfo to both compile calls.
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
        /// Applied through the two SetGenerate... calls at the start of each compile.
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
        /// Passed as bDecode to both compile calls.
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
        /// Read only by Execute.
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
        /// Parsed again at every compile by _applyPredefinedSymbols.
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
        /// Passing null hands IntPtr.Zero to the VM and clears the stored input.
        /// </summary>
        public void SetCurrentInput(Bp2Input inp)
        {
            IntPtr pNativeInput = IntPtr.Zero;

            _currentInput = inp;

            if (inp != null)
                pNativeInput = _currentInput.NativeInput;

            BppSetCurrentInput(
                _vm,
                pNativeInput
            );
        }

        /// <summary>
        /// The field is assigned before the native call, so the delegate is already referenced when
        /// native code receives it.
        /// </summary>
        public void SetDbgWaitFunc(DbgWaitDelegate waitFunc)
        {
            _dbgWaitFunc = waitFunc;

            BppSetDbgWaitProc(
                _vm,
                _dbgWaitFunc
            );
        }

        /// <summary>
        /// Follows the same store-then-register order as SetDbgWaitFunc.
        /// </summary>
        public void SetBreakRequestFunc(BreakRequestDelegate breakRequestFunc)
        {
            _breakRequestFunc = breakRequestFunc;

            BppSetBreakRequestProc(
                _vm,
                _breakRequestFunc
            );
        }

        /// <summary>
        /// Follows the same store-then-register order as SetDbgWaitFunc.
        /// </summary>
        public void SetLineChangedFunc(LineChangedDelegate lineChangedFunc)
        {
            _lineChangedFunc = lineChangedFunc;

            BppSetLineChangedProc(
                _vm,
                _lineChangedFunc
            );
        }

        /// <summary>
        /// Forwards the cancel request for this VM directly to native code.
        /// </summary>
        public void Cancel()
        {
            BppCancel(
                _vm
            );
        }

        /// <summary>
        /// Static wrapper; it reads an environment value through the library and needs no VM
        /// instance.
        /// </summary>
        public static string getEnv(string name)
        {
            return BppGetEnv(name);
        }

        /// <summary>
        /// Static wrapper that sets the named value through the library's own environment call.
        /// </summary>
        public static void setEnv(string name, string val)
        {
            BppSetEnv(name, val);
        }
    }
}
