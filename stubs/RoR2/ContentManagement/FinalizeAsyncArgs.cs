// Stand-in for the game's RoR2.ContentManagement.FinalizeAsyncArgs: reports progress to whoever loads the content.
using System;

namespace RoR2.ContentManagement
{
    public class FinalizeAsyncArgs
    {
        private readonly IProgress<float> progressReceiver;

        public FinalizeAsyncArgs(IProgress<float> progressReceiver)
        {
            this.progressReceiver = progressReceiver;
        }

        public void ReportProgress(float progress)
        {
            progressReceiver?.Report(progress);
        }
    }
}
