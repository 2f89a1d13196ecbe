// Stand-in for the game's ReplayManager: starts a replay playback and reports its verification result to the caller.
using System;

public class ReplayManager
{
    public enum VerificationMode
    {
        None,
        Verify,
        VerifyComplete
    }

    public class ReplayStartParams
    {
        public VerificationMode verificationMode;
        public Action<bool, string> verificationCallback;
    }

    public ReplayStartParams activePlayback;

    public void StartPlayback(ReplayStartParams startParams)
    {
        activePlayback = startParams;
    }

    public void FinishPlayback(bool success, string reason)
    {
        ReplayStartParams finished = activePlayback;
        activePlayback = null;
        if (finished != null && finished.verificationMode != VerificationMode.None)
        {
            finished.verificationCallback?.Invoke(success, reason);
        }
    }
}
