/*
 * Runs a shell command line through /bin/bash -c. RunCommand echoes each standard-output line to
 * the console, and ReadCommand returns all of standard output as a single string.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace TORDEVAN
{
    public static class LinuxProcess
    {
        /// <summary>
        /// 执行命令
        /// </summary>
        /// <param name="command">命令行</param>
        public static async Task RunCommand(string command)
        {
            var process = new Process();
            process.StartInfo.FileName = "/bin/bash";
            // Because ArgumentList passes the command as one argument, pipes and quoting inside it
            // are interpreted by bash.
            process.StartInfo.ArgumentList.Add("-c");
            process.StartInfo.ArgumentList.Add(command);
            process.StartInfo.UseShellExecute = false;
            // Only standard output is captured, so the child's error output is not read here.
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();
            // The loop ends once the child closes its standard output.
            while (!process.StandardOutput.EndOfStream)
            {
                string line = await process.StandardOutput.ReadLineAsync();
                Console.WriteLine(line);
            }
        }

        /// <summary>
        /// 执行命令并读取输出
        /// </summary>
        /// <param name="command">命令行</param>
        public static async Task<string> ReadCommand(string command)
        {
            var process = new Process();
            process.StartInfo.FileName = "/bin/bash";
            process.StartInfo.ArgumentList.Add("-c");
            process.StartInfo.ArgumentList.Add(command);
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();
            // The returned text still holds the command's trailing newline.
            return await process.StandardOutput.ReadToEndAsync() ?? string.Empty;
        }
    }
}
