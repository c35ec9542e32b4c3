/*
 * Checks that each listed sequence of properties never rises from one element to the next, and
 * posts MonotonicDecreasingError on the offending pair. A sequence is checked only when its first
 * property's feature exists, that property is not off and it has a value. The walk stops at the
 * first later element that is off.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

public class MonotonicDecreasingRule : IValidationRule
{
    private readonly string[][] _sequences = new string[][]
        {
            new string[] { "dw.c0", "dw.c1", "dw.c2", "dw.c3" },
            new string[] { "dw.l0", "dw.l1", "dw.l2", "dw.l3" },
        };
    /// <summary>
    /// This array is empty, so no sequence here takes the strict branch and equal neighbours are
    /// accepted.
    /// </summary>
    private int[] strongMonotonIndex = new int[] {};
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
                            // Elements after an off element are not compared at all.
                            break;
                        }

                        long nextValue = context.GetPropertyValueAsLongOrDefault(_sequences[i][n], long.MinValue);
                        if(strongMonotonIndex.Contains(i))
                        {
                            long nextMax = context.GetPropertyMaxAsLongOrDefault(_sequences[i][n], long.MaxValue);
                            if (lastValue <= nextValue && nextValue < nextMax)
                            {
                                messageStore.PostDiagnosticMessage(new MonotonicDecreasingError(context.GetPropertyIds(_sequences[i][n - 1], _sequences[i][n])));
                            }
                        }
                        else if (lastValue < nextValue)
                        {
                            messageStore.PostDiagnosticMessage(new MonotonicDecreasingError(context.GetPropertyIds(_sequences[i][n - 1], _sequences[i][n])));
                        }
                        // Each value becomes the base for the next comparison; example: dw.l0 80,
                        // dw.l1 60 and dw.l2 70 flag only the pair dw.l1/dw.l2.
                        lastValue = nextValue;
                    }
                }
            }
        }
    }
}
