// Stand-in for the game's RoR2.ContentManagement.GetContentPackAsyncArgs: reports progress to whoever loads the content.
using System;

namespace RoR2.ContentManagement
{
    public class GetContentPackAsyncArgs
    {
        private readonly IProgress<float> progressReceiver;
        public readonly ContentPack output;
        public readonly int retriesRemaining;

        public GetContentPackAsyncArgs(IProgress<float> progressReceiver, ContentPack output, int retriesRemaining)
        {
            this.progressReceiver = progressReceiver;
            this.output = output;
            this.retriesRemaining = retriesRemaining;
        }

        public void ReportProgress(float progress)
        {
            progressReceiver?.Report(progress);
        }
    }
}
