/*
 * Extends Progress<RepositoryProgressInfo> with a current stage. Report(ProgressStage) records the
 * stage and calls the optional stage handler directly on the caller's thread. Base reports, by
 * contrast, are posted through the captured synchronization context.
 */
using System;

using Deployment.Repository;

namespace ELREVIA.Installer.Services
{
    public class RepositoryProgress : Progress<RepositoryProgressInfo>, IRepositoryProgress
    {
        public ProgressStage Stage { get; private set; }

        private readonly Action<ProgressStage> _stageHandler;

        public RepositoryProgress() { }

        public RepositoryProgress(Action<RepositoryProgressInfo> handler, Action<ProgressStage> stageHandler = null) : base(handler)
        {
            _stageHandler = stageHandler;
        }

        public void Report(ProgressStage value)
        {
            Stage = value;
            _stageHandler?.Invoke(value);
        }
    }
}
