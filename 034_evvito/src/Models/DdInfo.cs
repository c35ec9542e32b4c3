/*
 * Carries a device's descriptive data (codes, versions, interface, documentation and picture
 * references) for one project and driver; ProjectId is left out of JSON and SerialNumber is kept
 * out of the database mapping.
 */
using System;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace evvito.Models
{
	public class DdInfo
	{
		[JsonIgnore]
		public long ProjectId { get; set; }

		public long DriverId { get; set; }   // legacy single MCU driver (0 if MultiMcu project)

		public string? Gtin { get; set; }
		public string BasicCode { get; set; }
		public string Naed { get; set; }
		public string ModelId { get; set; }
		public string DeviceTypeName { get; set; }
		public string FwVersion { get; set; }
		public string HwVersion { get; set; }
		public string Description { get; set; }
		public string InterfaceType { get; set; }
		public string DocUrl { get; set; }
		public string PicRef { get; set; }

		/// <summary>
		/// True only when the id is not null, empty or all whitespace and has at least two
		/// characters, so "A" gives false and "AB" true.
		/// </summary>
		public bool IsValidID(string id)
		{
			if (!String.IsNullOrWhiteSpace(id) && id.Length > 1)
				return true;
			return false;
		}

		public override string ToString()
		{
			return $"DDInfo: {BasicCode} GTIN={Gtin} FW={FwVersion}";
		}

		/// <summary>
		/// Starts as an empty string rather than null and is not a stored column, so it lives only
		/// on the in-memory object.
		/// </summary>
		[NotMapped]
		public string SerialNumber { get; set; } = string.Empty;
	}

}
