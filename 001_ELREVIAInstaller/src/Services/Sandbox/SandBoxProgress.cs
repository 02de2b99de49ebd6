/*
 * Reports progress of sandbox work. SandBoxProgressInfo is an immutable snapshot of current step,
 * maximum, description and a finished flag. SandBoxProgress exposes a public Report that forwards
 * to OnReport.
 */
namespace ELREVIA.Installer.Services.Sandbox
{
    public class SandBoxProgress : Progress<SandBoxProgressInfo>
    {
        /// <summary>
        /// Going through OnReport, ProgressChanged handlers run on the synchronization context
        /// captured when the instance was created, so it should be constructed on the thread meant
        /// to receive updates.
        /// </summary>
        public void Report(SandBoxProgressInfo info)
        {
            OnReport(info);
        }

        public SandBoxProgress()
        {
        }
    }

    public class SandBoxProgressInfo
    {
        public bool Finished { get; }
        public int Current { get; }
        public int Max { get; }
        public string Description { get; }

        public SandBoxProgressInfo(int current, int max, string description, bool finished = false)
        {
            Current = current;
            Max = max;
            Description = description;
            Finished = finished;
        }
    }
}
