/*
 * Saves a StanzaDbContext's pending changes with up to five attempts, pausing one second longer
 * after each failure and rethrowing the last failure. A save that succeeds only after retries is
 * logged as a warning naming the calling member.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Obratia.Stanza
{
    public static class DbContextExtensions
    {
        private static int MaxRetries = 5;

        public static async Task SaveChangesRetryAsync(this Persistence.StanzaDbContext dbContext, ILogger logger = null, [CallerMemberName] string caller = "")
        {
            for (int retries = 0; retries < MaxRetries; retries++)
            {
                try
                {
                    var updates = await dbContext.SaveChangesAsync();

                    if (retries > 0 && logger != null)
                    {
                        logger.LogWarning("SaveChangesAsync() required {retries} retries for {updates} updates from: {caller}", retries, updates, caller);
                    }

                    break;
                }
                catch (Exception)
                {
                    if (retries == MaxRetries - 1) throw;          
                    // The wait grows linearly: failed attempts 0 to 3 wait 1000, 2000, 3000 and
                    // 4000 ms, and attempt 4 rethrows on the line above instead of waiting.
                    await Task.Delay((retries + 1) * 1000);
                }
            }
        }
    }
}
