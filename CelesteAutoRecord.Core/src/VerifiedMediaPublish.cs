/*
 * Moves a finished video onto its destination, overwriting any existing file. A move that fails
 * with access-denied, sharing or lock errors is retried with growing delays. Other errors, and
 * cancellation, end the attempt at once.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CelesteAutoRecord.Core;

public static class VerifiedMediaPublish
{
    public static async Task MoveAsync(string candidate, string destination, CancellationToken token)
    {
        for (int attempt = 0; ; attempt++)
        {
            token.ThrowIfCancellationRequested();
            try { File.Move(candidate, destination, true); return; }
            catch (Exception ex) when (Transient(ex))
            {
                // Attempts 0 to 6 give seven moves in all, with waits of 50, 100 and so on up to
                // 300 ms between them, about 1.05 seconds in total.
                if (attempt >= 6)
                    throw new IOException($"Cannot publish verified video: {candidate} -> {destination}. The files were retained; close applications holding the destination and retry.", ex);
                await Task.Delay(50 * (attempt + 1), token);
            }
        }
    }

    static bool Transient(Exception ex)
    {
        // The low 16 bits of HResult hold the Windows error code: 5 means access denied, 32 a
        // sharing violation and 33 a lock violation.
        return ex is UnauthorizedAccessException || ex is IOException io
            && ((io.HResult & 0xffff) == 5 || (io.HResult & 0xffff) is 32 or 33);
    }
}
