/*
 * Walks a table of min/max property pairs and posts MinLargerThanMaxError on the min property when
 * its value exceeds the max.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

public class MaxGreaterOrEqualsMinRule : IValidationRule
{
    /// <summary>
    /// Rows are {min, max}; adding a row adds another checked pair.
    /// </summary>
    private readonly string[,] _minMaxPairs = new string[,] { { "tf.min", "tf.max" } };
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        for (int i = 0; i < _minMaxPairs.GetLength(0); i++)
        {

            // Only check pairs if they exist plus by default they should be available anyways
            if (context.IsPropertyFeatureExistingAndEnabled(_minMaxPairs[i, 0]))
            {
                long min = context.GetPropertyValueAsLongOrDefault(_minMaxPairs[i, 0], long.MinValue);
                // A missing min reads as long.MinValue and a missing max as long.MaxValue, so a
                // pair with either side missing never fails.
                long max = context.GetPropertyValueAsLongOrDefault(_minMaxPairs[i, 1], long.MaxValue);
                if (min > max)
                {
                    messageStore.PostDiagnosticMessage(new MinLargerThanMaxError(max.ToString(), context.GetPropertyIds(_minMaxPairs[i, 0])));
                }
            }
        }
    }
}
