/*
 * Checks that each listed sequence of properties never falls from one element to the next, and
 * posts MonotonicIncreasingError on the offending pair. A sequence is checked only when its first
 * property's feature exists, that property is not off and it has a value. The walk stops at the
 * first later element that is off, and each value is compared only with its direct predecessor.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

public class MonotonicIncreasingRule : IValidationRule
{
    private readonly string[][] _sequences = new string[][]
        {
            new string[] { "clm.t1", "clm.t2", "clm.t3", "clm.t4", "clm.t5", "clm.t6", "clm.t7", "clm.t8" },
            new string[] { "clm.l1", "clm.l2", "clm.l3", "clm.l4", "clm.l5","clm.l6", "clm.l7", "clm.l8" },
        };

    /// <summary>
    /// Index 0 makes the clm.t sequence strict, so equal neighbours fail there, while clm.l fails
    /// only on a decrease.
    /// </summary>
    private int[] strongMonotonIndex = new int[] { 0 };
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        for (int i = 0; i < _sequences.GetLength(0); i++)
        {
            if (context.IsPropertyFeatureExisting(_sequences[i][0]) && context.PropertyIsNotOffOrDefault(_sequences[i][0], true))
            {
                long lastValue = context.GetPropertyValueAsLongOrDefault(_sequences[i][0], long.MinValue);
                if (lastValue != long.MinValue)
                {
                    for (int n = 1; n < _sequences[i].GetLength(0); n++)
                    {
                        if (!context.PropertyIsNotOffOrDefault(_sequences[i][n], true))
                        {
                            break;
                        }

                        long nextValue = context.GetPropertyValueAsLongOrDefault(_sequences[i][n], long.MinValue);
                        if (strongMonotonIndex.Contains(i))
                        {
                            long nextMax = context.GetPropertyMaxAsLongOrDefault(_sequences[i][n], long.MaxValue);
                            // Example: clm.t1 10 and clm.t2 10 fail, unless 10 is clm.t2's
                            // maximum, because nextValue < nextMax is then false.
                            if (lastValue >= nextValue && nextValue < nextMax)
                            {
                                messageStore.PostDiagnosticMessage(new MonotonicIncreasingError(context.GetPropertyIds(_sequences[i][n - 1], _sequences[i][n])));
                            }
                        }
                        else if (lastValue > nextValue)
                        {
                            messageStore.PostDiagnosticMessage(new MonotonicIncreasingError(context.GetPropertyIds(_sequences[i][n - 1], _sequences[i][n])));
                        }
                        // Non-strict example: clm.l1 50 followed by clm.l2 50 passes, while 40
                        // fails.
                        lastValue = nextValue;
                    }
                }
            }
        }
    }
}
