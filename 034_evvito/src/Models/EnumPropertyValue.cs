/*
 * Maps enumeration property values between user-facing labels and programming values, each element
 * pairing a Value with a Label. All lookups read AvailableValues, which prefers InternalValues
 * when set and falls back to Values otherwise. The two Convert methods translate in each
 * direction, GetClosestMatch snaps numeric text to the nearest numeric label, and
 * CreateValueMetaInfo builds the default label plus the offered labels, optionally narrowed by Min
 * and Max.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace evvito.Models
{
	public class EnumPropertyElement
	{
		[JsonIgnore]
		public long EnumPropertyValueId { get; set; }

		public string Value { get; set; }
		public string Label { get; set; }
	}

	public class EnumPropertyValue : IPropertyValueType
	{
		[JsonIgnore]
		public long PropertyId { get; set; }

		public virtual IList<EnumPropertyElement> Values { get; set; }	// label from values are for user (language sensitive)
		[System.ComponentModel.DataAnnotations.Schema.NotMapped]
		public virtual IList<EnumPropertyElement> InternalValues { get; set; }   // these values may be different from .Values dependent on ListReference (for Except, Predefined)

		[System.ComponentModel.DataAnnotations.Schema.NotMapped]
		public IList<EnumPropertyElement> AvailableValues
		{
			// InternalValues wins whenever it is non-null, even when empty, so an empty
			// InternalValues hides Values entirely.
			get
			{
				if (InternalValues == null)
					return Values;
				return InternalValues;
			}
		}

		public string? ListReference { get; set; }
		public string Default { get; set; }
		public int? Min { get; set; }
		public int? Max { get; set; }

		public string Convert2ProgrammingValue(string value)
		{
			try
			{
				// Two elements sharing a label make SingleOrDefault throw, which the general catch
				// wraps in InvalidOperationException; an unknown label raises
				// InvalidEnumValueException, which the first catch rethrows unchanged.
				var label = AvailableValues.SingleOrDefault(v => v.Label == value)?.Value;
				if (label == null)
					throw new InvalidEnumValueException(value + " is not a valid enumeration element.");
				return label;
			
			}
			catch (InvalidEnumValueException) { throw; }
			catch (Exception e)
			{
				throw new InvalidOperationException($"Convert2ProgrammingValue failed: LRef: {ListReference}, Count={AvailableValues.Count}", e);
			}
		}

		public string? Convert2UserValue(string programmingValue)
		{
			try
			{
				// Yields null when no element has this value; duplicate values make
				// SingleOrDefault throw, and that is wrapped with the list reference and count.
				var label = AvailableValues.SingleOrDefault(pv => pv.Value == programmingValue)?.Label;
				return label;
			}
			catch (Exception e)
			{
				throw new InvalidOperationException($"Convert2UserValue failed: LRef: {ListReference}, Count={AvailableValues.Count}", e);
			}
		}

		public string? GetClosestMatch(string numericLabel)
		{
			try
			{
				// A parse failure on the input or on any single label abandons the whole search,
				// not just that label.
				double floatVal = double.Parse(numericLabel,CultureInfo.InvariantCulture);  // parse '1.0E6'
				// find closest series value
				string? closestMatchLabel = null;
				double minDistance = double.MaxValue;
				// Keeps the first label at the smallest distance, so later ties do not replace it;
				// "1.0E6" against labels 500000, 1000000, 2000000 gives distances 500000, 0,
				// 1000000 and returns "1000000". An empty list returns null.
				foreach (var item in AvailableValues)
				{
					double itemValue = double.Parse(item.Label, CultureInfo.InvariantCulture);
					double distance = Math.Abs(itemValue - floatVal);
					if (distance < minDistance)
					{
						minDistance = distance;
						closestMatchLabel = item.Label;
					}
				}
				return closestMatchLabel;
			} catch (Exception ) {
				// can not map numeric value, so USE Default
				return null;
			}
		}

		public ValueMetaInfo CreateValueMetaInfo()
		{
			var vmi = new ValueMetaInfo();
			// Default holds a programming value, so it is turned into its label; with no matching
			// element vmi.Default becomes null.
			vmi.Default = this.Convert2UserValue(this.Default);

			// apply min/max filter if available
			IEnumerable<EnumPropertyElement> filteredValues = AvailableValues;
			// Comparing an int with a null bound is false under lifted int? rules, so the "|| Min
			// == null" terms let a one-sided range pass; Min=2, Max=null keeps Values 2, 3, 4 and
			// drops 1. Once a bound is set every Value must parse as int, else FormatException
			// surfaces at ToList.
			if (Min != null || Max != null)
				filteredValues = AvailableValues.Where(e => (int.Parse(e.Value) >= Min || Min == null) && (int.Parse(e.Value) <= Max || Max == null));
			vmi.AvailableValues = filteredValues.Select(x => x.Label).ToList();

			return vmi;
		}

		public EnumPropertyValue Copy()
		{
			// MemberwiseClone shares references, so Values gets its own list for independent adds
			// and removes, while the elements and InternalValues stay shared with the original.
			EnumPropertyValue copy = (EnumPropertyValue)this.MemberwiseClone();
			copy.Values = new List<EnumPropertyElement>(this.Values);
			return copy;
		}
	}

	/// <summary>
	/// Kept distinct so an unknown label escapes the wrapping into InvalidOperationException in
	/// Convert2ProgrammingValue.
	/// </summary>
	public class InvalidEnumValueException : Exception
	{
		public InvalidEnumValueException(string message)
			: base(message)
		{ }
	}
}
