using System;
using bp2builder.InterOp;

namespace bp2builder.Example
{

    class Program
    {

        /// <summary>
        /// Compiles the script named by the first argument, runs its "main" with the remaining
        /// arguments and prints the int result; exits 1 when the compile or the run fails.
        /// </summary>
        static int Main(string[] args)
        {
            Bp2VM vm = new Bp2VM(new Bp2Printer(Console.Out));
            vm.ErrorPrinter = new Bp2Printer(Console.Error);
            vm.SetCurrentInput(new Bp2Input(Console.In));

            if (!vm.CompileFile(args[0]) || !vm.Execute(args[1..]))
                return 1;

            Console.WriteLine("result: " + vm.IntResult);
            return 0;
        }
    }
}
