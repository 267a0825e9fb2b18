/*
 * Outcome a test function returns, counted by TestRecords.
 */
namespace Empires.Test
{
    public enum Result
    {
        Succeeded = 0,
        Failed = 1,
        NotImplemented = 2,
    }
}
