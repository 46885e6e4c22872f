using System;
using System.IO;
using System.Linq;

namespace BUS.Tests
{
    // Runs the program's Main on a copy of example/ in a temporary folder, with n_l set to
    // samples, and leaves Module1's static state as that run set it.
    internal static class Example
    {
        public static string Run(int samples, Action<string> edit = null)
        {
            string folder = Path.Combine(Path.GetTempPath(), "bus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "example")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            string[] bus = File.ReadAllLines(Path.Combine(folder, "bus.txt"));
            bus[0] = samples + " 0.1";
            File.WriteAllLines(Path.Combine(folder, "bus.txt"), bus);
            edit?.Invoke(folder);

            string previous = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            try
            {
                Module1.Main();
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
            return folder;
        }

        public static double[,] Load(string folder, string name)
        {
            return Module1.ListTo2DArray(Module1.LoadData(Path.Combine(folder, name)).ToList());
        }
    }
}
