// Stand-in for the game's RoR2.ContentManagement.LoadStaticContentAsyncArgs: reports progress to whoever loads the content.
using System;

namespace RoR2.ContentManagement
{
    public class LoadStaticContentAsyncArgs
    {
        private readonly IProgress<float> progressReceiver;

        public LoadStaticContentAsyncArgs(IProgress<float> progressReceiver)
        {
            this.progressReceiver = progressReceiver;
        }

        public void ReportProgress(float progress)
        {
            progressReceiver?.Report(progress);
        }
    }
}
