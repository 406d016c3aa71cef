using System;
using System.Collections.Generic;
using System.Threading;

namespace Eleven_Labs.Tests
{
    /// <summary>
    /// Hosts runs of the program in this one process, each in its own AppDomain: under Mono a named
    /// mutex, event or memory-mapped file is shared only within a process. Each line on standard
    /// input starts one run, its words the arguments; the host ends when all runs have.
    /// </summary>
    public static class Instances
    {
        public static void Main()
        {
            List<Thread> runs = new List<Thread>();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                AppDomain domain = AppDomain.CreateDomain("run " + runs.Count, null, new AppDomainSetup { ApplicationBase = ProgramRun.ExeFolder });
                Thread run = new Thread(() => domain.ExecuteAssembly(ProgramRun.Exe, args));
                run.SetApartmentState(ApartmentState.STA);
                run.Start();
                runs.Add(run);
            }
            runs.ForEach(run => run.Join());
        }
    }
}
