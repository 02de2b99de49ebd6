/*
 * Runs an external package-manager process to completion and turns its feedback into progress
 * reports. In silent mode with a progress sink, it polls a progress file every 100 ms, reads and
 * empties it, and handles each line by its leading letter. When a line says the external process
 * is waiting, it answers by writing CANCEL or CONTINUE to a cancel file. Standard output is
 * gathered into one buffer per instance, cleared at the start of each call, and used as the
 * message when a failed exit is turned into an exception.
 */
using TorlaRix.PackageEngine;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ELREVIA.Installer.Services
{
    public class PackageEngineService : IPackageEngineService
    {
        /// <summary>
        /// Filled by the output event handler and read once the process has exited.
        /// </summary>
        private readonly StringBuilder _sbOutput = new();
        /// <summary>
        /// When true, a nonzero exit code with non-empty captured output throws an exception
        /// carrying that output instead of returning false.
        /// </summary>
        public bool Throw { get; set; }

        /// <summary>
        /// Returns true only for exit code 0 without a cancel reply; a cancel reply ends in
        /// OperationCanceledException instead of a false result.
        /// </summary>
        public async Task<bool> ObservePackageManagerProcess(Process process,
            IProgress<IPackageInstallProgress> progress, string progressFile, string cancelFile, bool silent, CancellationToken cancellationToken)
        {
            var cancelled = false;
            _sbOutput.Clear();
            process.BeginOutputReadLine();
            process.OutputDataReceived += ProcessOnOutputDataReceived;
            try
            {
                if (silent && progress != null)
                {
                    bool hasExited;
                    do
                    {
                        // Read before the progress file is handled, so the pass that first sees
                        // the exit still reads lines written just before it.
                        hasExited = process.HasExited;
                        if (cancellationToken.IsCancellationRequested)
                            await File.WriteAllTextAsync(cancelFile, "CANCEL", CancellationToken.None);
                        var ppfr = ProcessProgressFile(progressFile, progress);
                        if (ppfr == ProcessProgressFileResult.CancelWaitingForResponse)
                        {
                            cancelled = true;
                            ProgressExplicitContinue(cancelFile, ref ppfr);
                        }
                        else if (ppfr == ProcessProgressFileResult.ContinueWaitingForResponse)
                            ProgressExplicitContinue(cancelFile, ref ppfr);
                        // Task.Delay observes the token, so once cancellation is requested the
                        // call ends with a cancellation exception after this pass rather than
                        // waiting for exit.
                        await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                    } while (!hasExited);
                }
                else
                    await process.WaitForExitAsync(cancellationToken);

                var output = _sbOutput.ToString().Trim();
                if (process.ExitCode != 0 && !string.IsNullOrEmpty(output) && Throw)
                    throw new Exception(output);
                // Reached only when the external process was told to cancel in reply to a failed
                // log report.
                if (cancelled)
                    throw new OperationCanceledException(cancellationToken);
            }
            finally
            {
                process.OutputDataReceived -= ProcessOnOutputDataReceived;
            }
            return !cancelled && process.ExitCode == 0;
        }

        /// <summary>
        /// Tries the write up to 100 times, 100 ms apart (about 10 s), while the file is locked; if
        /// every try fails it returns with no reply written.
        /// </summary>
        private void ProgressExplicitContinue(string cancelFile, ref ProcessProgressFileResult ppfr)
        {
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    File.WriteAllText(cancelFile, ppfr == ProcessProgressFileResult.CancelWaitingForResponse
                        ? "CANCEL"
                        : "CONTINUE");
                }
                catch
                {
                    Thread.Sleep(100);
                    continue;
                }
                break;
            }
        }

        private void ProcessOnOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            _sbOutput.AppendLine(e.Data);
        }

        /// <summary>
        /// Returns None when there is no file, no readable content, or no line that needs a reply.
        /// </summary>
        private ProcessProgressFileResult ProcessProgressFile(string progressFile,
            IProgress<IPackageInstallProgress> progress)
        {
            if (!File.Exists(progressFile))
                return ProcessProgressFileResult.None;
            string[] progressFileLines = null;
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    // Reading and then emptying the file means each line is handled once; a
                    // failure on either step repeats both, so lines read before a failed truncate
                    // are read again.
                    progressFileLines = File.ReadAllLines(progressFile);
                    File.WriteAllText(progressFile, string.Empty);
                }
                catch
                {
                    Thread.Sleep(100);
                    continue;
                }
                break;
            }
            if (progressFileLines is null)
                return ProcessProgressFileResult.None;

            // Stops at the first line that needs a reply; later lines from this batch are not
            // handled, since the file has already been emptied.
            foreach (var line in progressFileLines)
            {
                var ppfr = ProcessProgressFileLine(line, progress);
                if (ppfr is ProcessProgressFileResult.CancelWaitingForResponse
                    or ProcessProgressFileResult.ContinueWaitingForResponse)
                    return ppfr;
            }
            return ProcessProgressFileResult.None;
        }

        private ProcessProgressFileResult ProcessProgressFileLine(string line,
            IProgress<IPackageInstallProgress> progress)
        {
            if (string.IsNullOrWhiteSpace(line))
                return ProcessProgressFileResult.None;
            // The first character selects the kind of message and the rest of the line is its
            // payload.
            var id = line[0];
            switch (id)
            {
                case 'I':
                    progress.Report(new PackageInstallProgress(PackageInstallProgressType.ComponentProgressTotal,
                        new ProgressData(line[1..], 0, 1)));
                    return GetProcessProgressFileResult(true, false);
                case 'P':
                    progress.Report(new PackageInstallProgress(PackageInstallProgressType.ComponentProgress,
                        new ProgressData(line[1..], 0, 1)));
                    return GetProcessProgressFileResult(true, false);
                case 'E':
                    throw new InvalidOperationException(line[1..]);
                case 'X':
                    // The external process waits on this kind of line: a successful report yields
                    // a CONTINUE reply and a failed one a CANCEL reply.
                    return GetProcessProgressFileResult(ReportLogItemException(line[1..], progress), true);
                case 'M':
                    // M, C and A helpers always return true, so these lines never require a reply.
                    return GetProcessProgressFileResult(ReportItemProgress(line[1..], progress), false);
                case 'C':
                    return GetProcessProgressFileResult(ReportComponentProgress(line[1..], progress), false);
                case 'A':
                    return GetProcessProgressFileResult(ReportPostInstallActionProgress(line[1..], progress), false);
                case 'R':
                    return GetProcessProgressFileResult(true, false);
                case 'O':
                    return GetProcessProgressFileResult(true, false);
                default:
                    return GetProcessProgressFileResult(true, false);
            }
        }

        /// <summary>
        /// Payload is ignored;file;count;total, e.g. "x;a.dll;3;10" reports a.dll at 3 of 10. Fewer
        /// than four fields reports nothing, and a number that fails to parse becomes 0.
        /// </summary>
        private bool ReportItemProgress(string infoString, IProgress<IPackageInstallProgress> progress)
        {
            var split = infoString.Split(';');
            if (split.Length < 4) return true;
            var file = split[1];
            var count = split[2];
            var total = split[3];
            int.TryParse(count, out var c);
            int.TryParse(total, out var t);
            progress.Report(new PackageInstallProgress(PackageInstallProgressType.ItemCount,
                new ProgressData(file, c, t)));
            return true;
        }

        /// <summary>
        /// Payload is name;count;total, e.g. "Core;2;5" reports Core at 2 of 5.
        /// </summary>
        private bool ReportComponentProgress(string infoString, IProgress<IPackageInstallProgress> progress)
        {
            var split = infoString.Split(';');
            if (split.Length < 3) return true;
            var name = split[0];
            var count = split[1];
            var total = split[2];
            int.TryParse(count, out var c);
            int.TryParse(total, out var t);
            progress.Report(new PackageInstallProgress(PackageInstallProgressType.ComponentProgress,
                new ProgressData(name, c, t)));
            return true;
        }

        /// <summary>
        /// Payload needs at least three fields, and the third is the escaped message. Returns false
        /// when fields are missing or the progress sink throws, which leads to a CANCEL reply.
        /// </summary>
        private bool ReportLogItemException(string infoString, IProgress<IPackageInstallProgress> progress)
        {
            var split = infoString.Split(';');
            if (split.Length < 3) return false;
            var text = Unescape(split[2]);
            try
            {
                progress.Report(new PackageInstallProgress(new ApplicationException(text)));
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Payload is title;count;total;operation;opCount;opTotal, reported as an outer step and an
        /// inner operation. Fewer than six fields reports nothing.
        /// </summary>
        private bool ReportPostInstallActionProgress(string infoString, IProgress<IPackageInstallProgress> progress)
        {
            var split = infoString.Split(';');
            if (split.Length < 6) return true;
            var title = split[0];
            var countString = split[1];
            var totalString = split[2];
            var operation = split[3];
            var opCountString = split[4];
            var opTotalString = split[5];
            int.TryParse(countString, out var count);
            int.TryParse(totalString, out var total);
            int.TryParse(opCountString, out var opCount);
            int.TryParse(opTotalString, out var opTotal);
            progress.Report(new PackageInstallProgress(PackageInstallProgressType.PostInstallActionProgress,
                new ProgressData(title, count, total), new ProgressData(operation, opCount, opTotal)));
            return true;
        }

        /// <summary>
        /// A '%' followed by a decimal character code and a space becomes that character, e.g.
        /// "a%59 b" gives "a;b".
        /// </summary>
        private string Unescape(string st)
        {
            if (st is null)
                throw new ArgumentNullException("st");
            var sb = new StringBuilder();
            for (var i = 0; i < st.Length; i++)
            {
                if (st[i] == '%')
                {
                    var endspaceInd = st.IndexOf(' ', i + 1);
                    var decodedChar = Convert.ToChar(int.Parse(st.Substring(i + 1, endspaceInd - i - 1)));
                    sb.Append(decodedChar);
                    // Jumping to the space lets the loop's increment skip past it, so the
                    // terminator is not copied.
                    i = endspaceInd;
                }
                else
                    sb.Append(st[i]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// The mapping is: success with the process waiting gives ContinueWaitingForResponse,
        /// success otherwise gives None, and failure always gives CancelWaitingForResponse.
        /// </summary>
        private static ProcessProgressFileResult GetProcessProgressFileResult(bool result,
            bool externalProcessIsWaiting)
        {
            if (result)
            {
                if (externalProcessIsWaiting)
                    return ProcessProgressFileResult.ContinueWaitingForResponse;
                return ProcessProgressFileResult.None;
            }

            return ProcessProgressFileResult.CancelWaitingForResponse;
        }
    }
}
