/*
 * Wraps a feature sequence given at construction and exposes it read-only, without copying it or
 * checking it for null.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;


namespace evvito.Models
{
	public class DriverContext
	{
		public DriverContext(IEnumerable<Feature> features)
		{
			Features = features;
		}

		public IEnumerable<Feature> Features { get; }
	}
}
