using SharpDX;
using SharpDX.DXGI;

namespace CALDAVO
{
    /// <summary>
    /// SharpDX 4.0.1 has only AcquireNextFrame, which throws; this gives its outcome as a Result.
    /// </summary>
    public static class OutputDuplicationExtensions
    {
        /// <summary>
        /// Result.Ok when a frame came, else the exception's ResultCode (WaitTimeout when none came in time).
        /// </summary>
        public static Result TryAcquireNextFrame(this OutputDuplication duplication, int timeoutInMilliseconds, out OutputDuplicateFrameInformation frameInformation, out Resource desktopResource)
        {
            try
            {
                duplication.AcquireNextFrame(timeoutInMilliseconds, out frameInformation, out desktopResource);
                return Result.Ok;
            }
            catch (SharpDXException e)
            {
                frameInformation = default(OutputDuplicateFrameInformation);
                desktopResource = null;
                return e.ResultCode;
            }
        }
    }
}
