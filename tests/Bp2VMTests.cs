/*
 * Exercises Bp2VM through its managed wrappers, comparing captured text, IntResult and
 * Execute/Compile return values. xUnit builds a new class instance for each test, so every test
 * starts with a fresh VM and empty writers for normal, error and debug output. Tests compile
 * script text or files, then run main or a named function with arguments. They also cover
 * predefined symbols, display and trace flags, module files, line input, line-change, break and
 * wait callbacks, cancelling and environment variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using bp2builder.InterOp;
using Xunit;

namespace bp2builder.InterOp.Tests
{

    public class Bp2VMTests
    {

        private StringWriter _out = new StringWriter();
        private StringWriter _err = new StringWriter();
        private StringWriter _dbg = new StringWriter();
        private Bp2VM _vm;

        public Bp2VMTests()
        {
            _vm = new Bp2VM(new Bp2Printer(_out));
            _vm.ErrorPrinter = new Bp2Printer(_err);
            _vm.DebugPrinter = new Bp2Printer(_dbg);
        }

        /// <summary>
        /// Each call yields a unique name in the temp directory, and the ü in it means every file
        /// test also passes a non-ASCII path to the VM.
        /// </summary>
        private static string TempFile(string suffix)
        {
            return Path.Combine(Path.GetTempPath(), "bp2-ü-" + Guid.NewGuid() + suffix);
        }

        [Fact]
        public void CompileTextAndRunMain()
        {
            // The output holds one Hello per run, so lines after return never execute; Execute
            // with no argument, an empty name or a null name all run main.
            Assert.True(_vm.CompileText("func main\n  print Hello\n\n  return 42\n  print never\nend\n"));

            Assert.True(_vm.Execute());
            Assert.True(_vm.Execute(""));
            Assert.True(_vm.Execute((string)null));

            Assert.Equal("Hello\nHello\nHello\n", _out.ToString());
            Assert.Equal(42, _vm.IntResult);
            Assert.Equal("", _err.ToString());
        }

        [Fact]
        public void RunsNamedFunctionWithArguments()
        {
            // $1 and $2 take the arguments, $3 (beyond the two given) becomes empty, and $0, $x
            // and a bare $ stay literal; greet returns "-7", read as the int -7.
            Assert.True(_vm.CompileText("func main\nreturn 1\nend\nfunc greet\nprint $1 and $2, [$3] $0 $x $\nreturn $2\nend"));

            Assert.True(_vm.Execute("greet", new string[] { "Grüße 😀", "-7" }));

            Assert.Equal("Grüße 😀 and -7, [] $0 $x $\n", _out.ToString());
            Assert.Equal(-7, _vm.IntResult);
        }

        [Fact]
        public void CompileErrorsReachErrorPrinterAndDropFunctions()
        {
            Assert.True(_vm.CompileText("func main\nreturn 5\nend"));

            // Compiling goes on past each error, so all five are reported; the failed compile also
            // drops the main compiled before it, so Execute reports no function 'main'.
            Assert.False(_vm.CompileText("print outside\nfunc main\nfunc inner\njump high\nend\nfunc\nfunc open"));
            Assert.False(_vm.Execute());

            Assert.Equal("<text>(1): error: statement outside a function\n"
                + "<text>(3): error: func inside a function\n"
                + "<text>(4): error: unknown statement 'jump'\n"
                + "<text>(6): error: func without a name\n"
                + "<text>(7): error: function open has no end\n"
                + "error: no function 'main'\n", _err.ToString());
        }

        [Fact]
        public void CompileFile()
        {
            string path = TempFile(".bpp");
            // CRLF line endings are accepted: the output is "Ünï\n" with no stray carriage return.
            File.WriteAllText(path, "func main\r\nprint Ünï\r\nreturn 3\r\nend\r\n");

            Assert.True(_vm.CompileFile(path));
            Assert.True(_vm.Execute());
            Assert.Equal("Ünï\n", _out.ToString());
            Assert.Equal(3, _vm.IntResult);

            File.WriteAllText(path, "func main\nwhat\nend");
            Assert.False(_vm.CompileFile(path));
            // A file that cannot be opened is reported with its path but no line number.
            Assert.False(_vm.CompileFile(path + ".missing"));
            File.Delete(path);

            Assert.Equal(path + "(2): error: unknown statement 'what'\n"
                + path + ".missing: error: cannot open the file\n", _err.ToString());
        }

        [Fact]
        public void PredefinedSymbolsReachTheNextCompile()
        {
            string src = "func main\nprint [$NAME][$BARE][$A][$lead][$MISSING]\nend";
            // Traced: " NAME = World " trims to NAME=World, BARE defines an empty value, "=lead"
            // has no name and is ignored, "A=1=2" splits at the first '=' giving "1=2", a lone \r
            // also ends a line, and blank lines are skipped.
            _vm.PredefinedSymbols = " NAME = World \r\nBARE\n\r\n=lead\rA=1=2\n   \n";

            Assert.True(_vm.CompileText(src));
            Assert.True(_vm.Execute());

            // Symbols are applied at compile time: clearing them leaves the compiled code
            // unchanged until the next CompileText, after which the names stay literal.
            _vm.PredefinedSymbols = "";
            Assert.True(_vm.Execute());
            Assert.True(_vm.CompileText(src));
            Assert.True(_vm.Execute());

            Assert.Equal("[World][][1=2][$lead][$MISSING]\n"
                + "[World][][1=2][$lead][$MISSING]\n"
                + "[$NAME][$BARE][$A][$lead][$MISSING]\n", _out.ToString());
        }

        [Fact]
        public void ShowInfoShowDecodeAndTrace()
        {
            // ShowInfo prints the function count to normal output; ShowDecode writes each compiled
            // statement as function(line) to the debug printer. Neither traces a run.
            _vm.ShowInfo = true;
            _vm.ShowDecode = true;
            Assert.True(_vm.CompileText("func main\nprint hi $1\nend\nfunc f\nreturn 2\nend"));
            Assert.Equal("2 functions compiled\n", _out.ToString());
            Assert.Equal("main(2): print hi $1\nf(5): return 2\n", _dbg.ToString());

            _dbg.GetStringBuilder().Clear();
            Assert.True(_vm.Execute(new string[] { "x" }));
            Assert.Equal("", _dbg.ToString());

            // Trace writes each statement as it executes; main has only the print line, so one
            // entry appears.
            _vm.Trace = true;
            Assert.True(_vm.Execute(new string[] { "x" }));
            Assert.Equal("main(2): print hi $1\n", _dbg.ToString());
            Assert.Equal("2 functions compiled\nhi x\nhi x\n", _out.ToString());
        }

        [Fact]
        public void WriteModuleAndReadItIntoNewVM()
        {
            string module = TempFile(".bppm");
            string notModule = TempFile(".bpp");
            StringWriter out2 = new StringWriter();
            Bp2VM vm2 = new Bp2VM(new Bp2Printer(out2));
            vm2.DebugPrinter = new Bp2Printer(_dbg);
            vm2.Trace = true;

            // Fails because vm2 has compiled nothing yet.
            Assert.False(vm2.WriteModule(module));
            Assert.True(_vm.CompileText("func main\n\nprint from module $1\nreturn 9\nend\nfunc other\nend"));
            Assert.True(_vm.WriteModule(module));
            File.WriteAllText(notModule, "func main\nprint x\nend\n");

            Assert.True(vm2.ReadModule(module));
            // A plain source file is rejected as a module, and the module already read in stays
            // usable.
            Assert.False(vm2.ReadModule(notModule));
            Assert.True(vm2.Execute(new string[] { "m" }));
            Assert.True(vm2.Execute("other"));
            File.Delete(module);
            File.Delete(notModule);

            Assert.Equal("from module m\n", out2.ToString());
            Assert.Equal("main(3): print from module $1\nmain(4): return 9\n", _dbg.ToString());
            Assert.Equal(9, vm2.IntResult);
        }

        [Fact]
        public void ReinitClearsResultAndKeepsFunctions()
        {
            Assert.True(_vm.CompileText("func main\nreturn 5\nend"));
            Assert.True(_vm.Execute());
            _vm.Cancel();

            // Reinit sets IntResult to 0 and clears the pending Cancel, yet main is still
            // compiled.
            _vm.Reinit();

            Assert.Equal(0, _vm.IntResult);
            Assert.True(_vm.Execute());
            Assert.Equal(5, _vm.IntResult);
        }

        [Fact]
        public void ReadTakesLinesFromCurrentInput()
        {
            Assert.True(_vm.CompileText("func main\nread\nread\nread\nread\nend"));
            _vm.SetCurrentInput(new Bp2Input(new StringReader("first line\r\nzweite Zeile ü\nlast")));

            Assert.True(_vm.Execute());
            // Both CRLF and LF end a line, the unterminated "last" is still read, and the fourth
            // read at end of input yields an empty line.
            Assert.Equal("first line\nzweite Zeile ü\nlast\n\n", _out.ToString());

            _vm.SetCurrentInput(null);
            Assert.False(_vm.Execute());
            Assert.Equal("<text>(2): error: no input\n", _err.ToString());
        }

        [Fact]
        public void LineChangedProcNeedsDebugInfoAndCanStopTheRun()
        {
            string src = "func main\nprint a\nprint b\nprint c\nend";
            List<string> lines = new List<string>();
            _vm.SetLineChangedFunc((vm, file, line) =>
            {
                lines.Add(Marshal.PtrToStringUni(file) + "(" + line + ")");
                return line < 3;
            });

            Assert.True(_vm.CompileText(src));
            Assert.True(_vm.Execute());
            // Without GenerateDebugInfo the callback is never called.
            Assert.Empty(lines);

            _vm.GenerateDebugInfo = true;
            Assert.True(_vm.CompileText(src));
            Assert.False(_vm.Execute());

            Assert.Equal(new string[] { "<text>(2)", "<text>(3)" }, lines);
            Assert.Equal("a\nb\nc\na\n", _out.ToString());
        }

        [Fact]
        public void BreakRequestCallsDebugWait()
        {
            bool breakRequested = false;
            int waits = 0;
            _vm.SetBreakRequestFunc(vm => breakRequested);
            // Each wait increments the count; the first returns true so the run continues, the
            // second returns false and stops it after printing only "a".
            _vm.SetDbgWaitFunc(vm => ++waits < 2);
            Assert.True(_vm.CompileText("func main\nprint a\nprint b\nprint c\nend"));

            Assert.True(_vm.Execute());
            Assert.Equal(0, waits);

            breakRequested = true;
            Assert.False(_vm.Execute());

            Assert.Equal(2, waits);
            Assert.Equal("a\nb\nc\na\n", _out.ToString());
        }

        [Fact]
        public void CancelStopsTheNextRunOnce()
        {
            Assert.True(_vm.CompileText("func main\nprint a\nend"));

            // Cancel stops only the next run, which reports the error at its first statement; the
            // run after it proceeds normally.
            _vm.Cancel();
            Assert.False(_vm.Execute());
            Assert.True(_vm.Execute());

            Assert.Equal("a\n", _out.ToString());
            Assert.Equal("<text>(2): error: cancelled\n", _err.ToString());
        }

        [Fact]
        public void SetAndGetEnvironmentVariable()
        {
            Bp2VM.setEnv("BP2_TEST_VAR", "välue");
            Assert.Equal("välue", Bp2VM.getEnv("BP2_TEST_VAR"));

            // Setting null removes the variable, so getEnv then returns null.
            Bp2VM.setEnv("BP2_TEST_VAR", null);
            Assert.Null(Bp2VM.getEnv("BP2_TEST_VAR"));
        }
    }
}
