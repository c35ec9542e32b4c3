/*
 * Names configuration settings with compile-time string constants. Each value spells its own
 * location: "HostInterface.", then the chain of nested struct names, then the field name. The
 * structs hold no instance fields, so they act only as namespaces that group the names by
 * interface, such as Bluetooth, LAN, WLAN, Serial and NTP. Because the members are const, their
 * values are inlined into any assembly that references them. Changing a string therefore takes
 * effect elsewhere only after those assemblies are recompiled.
 */
namespace NORTAVIO.ReaderConfig
{
	/// <summary>
	/// Only const members and nested types are declared here, so a HostInterface value carries no
	/// data. Callers reach the names through the type, for example
	/// HostInterface.LAN.IPv4.Enable_DHCP.
	/// </summary>
	public struct HostInterface
	{
		/// <summary>
		/// The top-level names sit directly under the "HostInterface." prefix with no further path
		/// segment. When adding one, keep the value equal to "HostInterface." plus the field name
		/// so the value still matches where the field sits.
		/// </summary>
		public const string Interfaces = "HostInterface.Interfaces";
		public const string Enable_RS232 = "HostInterface.Enable_RS232";
		public const string Enable_RS4xx = "HostInterface.Enable_RS4xx";
		public const string Enable_LAN = "HostInterface.Enable_LAN";
		public const string Enable_WLAN = "HostInterface.Enable_WLAN";
		public const string Enable_USB = "HostInterface.Enable_USB";
		public const string Enable_Discovery = "HostInterface.Enable_Discovery";
		public const string Enable_Hostname = "HostInterface.Enable_Hostname";
		/// <summary>
		/// This const shares its simple name with the nested LAN.Hostname and WLAN.Hostname
		/// structs. Inside those structs the bare name Hostname resolves to the struct, so code
		/// there must write HostInterface.Hostname to reach this value.
		/// </summary>
		public const string Hostname = "HostInterface.Hostname";
		public const string Enable_SSH = "HostInterface.Enable_SSH";
		/// <summary>
		/// Bluetooth names that apply outside the Classic and LowEnergy groups sit directly in this
		/// struct, while profile-specific names go into the nested structs below.
		/// </summary>
		public struct Bluetooth
		{
			public const string DestinationAddress = "HostInterface.Bluetooth.DestinationAddress";
			public const string DeviceName = "HostInterface.Bluetooth.DeviceName";
			public const string NameSuffix = "HostInterface.Bluetooth.NameSuffix";
			public const string Key = "HostInterface.Bluetooth.Key";
			/// <summary>
			/// "HostInterface.Bluetooth.PIN" is a different string from Classic.PIN. Inside Classic
			/// the bare identifier PIN binds to the Classic member, and the same holds for
			/// DeviceName.
			/// </summary>
			public const string PIN = "HostInterface.Bluetooth.PIN";
			public const string PowerOnTime = "HostInterface.Bluetooth.PowerOnTime";
			/// <summary>
			/// Classic repeats PIN and DeviceName from its enclosing Bluetooth struct but with its
			/// own path in the value, so the two sets of names never compare equal.
			/// </summary>
			public struct Classic
			{
				public const string MasterMode = "HostInterface.Bluetooth.Classic.MasterMode";
				public const string PairingMode = "HostInterface.Bluetooth.Classic.PairingMode";
				public const string PIN = "HostInterface.Bluetooth.Classic.PIN";
				public const string DeviceName = "HostInterface.Bluetooth.Classic.DeviceName";
				/// <summary>
				/// This HID hides the sibling Bluetooth.HID for code written inside Classic. Its
				/// values carry the extra ".Classic" segment, so
				/// "HostInterface.Bluetooth.Classic.HID.KeyStrokeDelay" differs from the
				/// Bluetooth.HID one.
				/// </summary>
				public struct HID
				{
					public const string KeyStrokeDelay = "HostInterface.Bluetooth.Classic.HID.KeyStrokeDelay";
					public const string AutoReconnect = "HostInterface.Bluetooth.Classic.HID.AutoReconnect";
				}
			}
			/// <summary>
			/// These two field names match Classic.HID, but their values omit ".Classic". A lookup
			/// that picks the wrong struct yields a different string rather than a compile error.
			/// </summary>
			public struct HID
			{
				public const string KeyStrokeDelay = "HostInterface.Bluetooth.HID.KeyStrokeDelay";
				public const string AutoReconnect = "HostInterface.Bluetooth.HID.AutoReconnect";
			}
			public struct LowEnergy
			{
				/// <summary>
				/// LowEnergy has its own KeyStrokeDelay name, separate from both HID variants.
				/// </summary>
				public const string Services = "HostInterface.Bluetooth.LowEnergy.Services";
				public const string Security = "HostInterface.Bluetooth.LowEnergy.Security";
				public const string TxPower = "HostInterface.Bluetooth.LowEnergy.TxPower";
				public const string KeyStrokeDelay = "HostInterface.Bluetooth.LowEnergy.KeyStrokeDelay";
				public const string LocalShortName = "HostInterface.Bluetooth.LowEnergy.LocalShortName";
			}
		}
		/// <summary>
		/// DNS holds a flag name, Static, and two server groups with identical member names. The
		/// group name inside each value, for example "Server1", is the only thing that tells them
		/// apart.
		/// </summary>
		public struct DNS
		{
			public const string Static = "HostInterface.DNS.Static";
			/// <summary>
			/// Each server offers AddressUsage alongside separate IPv4 and IPv6 address names. The
			/// strings only name these settings; which address applies is not decided here.
			/// </summary>
			public struct Server1
			{
				public const string AddressUsage = "HostInterface.DNS.Server1.AddressUsage";
				public const string IPv4Address = "HostInterface.DNS.Server1.IPv4Address";
				public const string IPv6Address = "HostInterface.DNS.Server1.IPv6Address";
			}
			public struct Server2
			{
				public const string AddressUsage = "HostInterface.DNS.Server2.AddressUsage";
				public const string IPv4Address = "HostInterface.DNS.Server2.IPv4Address";
				public const string IPv6Address = "HostInterface.DNS.Server2.IPv6Address";
			}
		}
		/// <summary>
		/// Only the Wiegand timing names are nested under DataClock. Format sits one level up, at
		/// "HostInterface.DataClock.Format".
		/// </summary>
		public struct DataClock
		{
			public const string Format = "HostInterface.DataClock.Format";
			public struct Wiegand
			{
				public const string Delay = "HostInterface.DataClock.Wiegand.Delay";
				public const string PulseWidth = "HostInterface.DataClock.Wiegand.PulseWidth";
				public const string PulseInterval = "HostInterface.DataClock.Wiegand.PulseInterval";
			}
		}
		/// <summary>
		/// IrDA declares no names of its own. Its only content is the AccessPassword group.
		/// </summary>
		public struct IrDA
        {
			public struct AccessPassword
			{
				public const string Enable = "HostInterface.IrDA.AccessPassword.Enable";
				public const string Password = "HostInterface.IrDA.AccessPassword.Password";
			}
		}
		/// <summary>
		/// LAN mirrors several top-level concepts in nested structs (Discovery, Hostname). Inside
		/// LAN, those nested names shadow nothing from the top level, because the top level uses
		/// different identifiers such as Enable_Discovery, apart from the Hostname const noted
		/// above.
		/// </summary>
		public struct LAN
		{
			/// <summary>
			/// "HostInterface.LAN.PortNumber" is distinct from the PortNumber names under IPv4,
			/// LocalHost and each Remote channel. Each of those carries its own path segment.
			/// </summary>
			public const string PortNumber = "HostInterface.LAN.PortNumber";
			public struct Autonegotiation
			{
				public const string Disable = "HostInterface.LAN.Autonegotiation.Disable";
				public const string Duplex = "HostInterface.LAN.Autonegotiation.Duplex";
				public const string Speed = "HostInterface.LAN.Autonegotiation.Speed";
			}
			public struct Discovery
			{
				public const string Enable_FEUDP = "HostInterface.LAN.Discovery.Enable_FEUDP";
			}
			/// <summary>
			/// Enable, Length and Name are declared as three separate names here, and WLAN.Hostname
			/// uses the same shape with ".WLAN" in the path.
			/// </summary>
			public struct Hostname
			{
				public const string Enable = "HostInterface.LAN.Hostname.Enable";
				public const string Length = "HostInterface.LAN.Hostname.Length";
				public const string Name = "HostInterface.LAN.Hostname.Name";
			}
			/// <summary>
			/// The flag for this family is named Enable. The WLAN counterpart instead uses
			/// Enable_IPv4, so the two families cannot be addressed by swapping only the "LAN" or
			/// "WLAN" segment of a name.
			/// </summary>
			public struct IPv4
			{
				public const string Enable = "HostInterface.LAN.IPv4.Enable";
				public const string Enable_DHCP = "HostInterface.LAN.IPv4.Enable_DHCP";
				public const string IPAddress = "HostInterface.LAN.IPv4.IPAddress";
				public const string PortNumber = "HostInterface.LAN.IPv4.PortNumber";
				public const string SubnetMask = "HostInterface.LAN.IPv4.SubnetMask";
				public const string GatewayAddress = "HostInterface.LAN.IPv4.GatewayAddress";
				public const string Speed = "HostInterface.LAN.IPv4.Speed";
				public const string TCP_UserTimeout = "HostInterface.LAN.IPv4.TCP_UserTimeout";
			}
			/// <summary>
			/// IPv6 has no PortNumber, Speed or TCP_UserTimeout names, unlike the IPv4 struct
			/// beside it.
			/// </summary>
			public struct IPv6
			{
				public const string Enable = "HostInterface.LAN.IPv6.Enable";
				public const string Enable_DHCP = "HostInterface.LAN.IPv6.Enable_DHCP";
				public const string IPAddress = "HostInterface.LAN.IPv6.IPAddress";
				public const string SubnetMask = "HostInterface.LAN.IPv6.SubnetMask";
				public const string GatewayAddress = "HostInterface.LAN.IPv6.GatewayAddress";
			}
			/// <summary>
			/// Same four member names as WLAN.Keepalive, told apart only by the "LAN" and "WLAN"
			/// path segments.
			/// </summary>
			public struct Keepalive
			{
				public const string Enable = "HostInterface.LAN.Keepalive.Enable";
				public const string RetransmissionCount = "HostInterface.LAN.Keepalive.RetransmissionCount";
				public const string IdleTime = "HostInterface.LAN.Keepalive.IdleTime";
				public const string IntervalTime = "HostInterface.LAN.Keepalive.IntervalTime";
			}
			public struct LocalHost
			{
				public const string PortNumber = "HostInterface.LAN.LocalHost.PortNumber";
			}
			/// <summary>
			/// Remote declares no names directly. It only groups the two channel structs.
			/// </summary>
			public struct Remote
			{
				/// <summary>
				/// Channel1 includes a DiagEvent group in addition to the members it shares with
				/// Channel2.
				/// </summary>
				public struct Channel1
				{
					public const string AddressUsage = "HostInterface.LAN.Remote.Channel1.AddressUsage";
					public const string IPv4Address = "HostInterface.LAN.Remote.Channel1.IPv4Address";
					public const string IPv6Address = "HostInterface.LAN.Remote.Channel1.IPv6Address";
					public const string Hostname = "HostInterface.LAN.Remote.Channel1.Hostname";
					public const string PortNumber = "HostInterface.LAN.Remote.Channel1.PortNumber";
					public const string ConnectionHoldTime = "HostInterface.LAN.Remote.Channel1.ConnectionHoldTime";
					public const string ResponseTimeout = "HostInterface.LAN.Remote.Channel1.ResponseTimeout";
					public struct DiagEvent
					{
						public const string Enable = "HostInterface.LAN.Remote.Channel1.DiagEvent.Enable";
					}
					public struct Heartbeat
					{
						public const string Enable = "HostInterface.LAN.Remote.Channel1.Heartbeat.Enable";
						public const string IntervalTime = "HostInterface.LAN.Remote.Channel1.Heartbeat.IntervalTime";
					}
				}
				/// <summary>
				/// Channel2 repeats Channel1's address, port and timeout names with "Channel2" in
				/// the value. Its only nested group is Heartbeat.
				/// </summary>
				public struct Channel2
				{
					public const string AddressUsage = "HostInterface.LAN.Remote.Channel2.AddressUsage";
					public const string IPv4Address = "HostInterface.LAN.Remote.Channel2.IPv4Address";
					public const string IPv6Address = "HostInterface.LAN.Remote.Channel2.IPv6Address";
					public const string Hostname = "HostInterface.LAN.Remote.Channel2.Hostname";
					public const string PortNumber = "HostInterface.LAN.Remote.Channel2.PortNumber";
					public const string ConnectionHoldTime = "HostInterface.LAN.Remote.Channel2.ConnectionHoldTime";
					public const string ResponseTimeout = "HostInterface.LAN.Remote.Channel2.ResponseTimeout";
					public struct Heartbeat
					{
						public const string Enable = "HostInterface.LAN.Remote.Channel2.Heartbeat.Enable";
						public const string IntervalTime = "HostInterface.LAN.Remote.Channel2.Heartbeat.IntervalTime";
					}
				}
			}
			/// <summary>
			/// The EAP group under LAN.Security holds just Method, while WLAN.Security.EAP adds
			/// inner-method, user and OKC names.
			/// </summary>
			public struct Security
			{
				public struct EAP
				{
					public const string Method = "HostInterface.LAN.Security.EAP.Method";
				}
			}
		}
		/// <summary>
		/// ProtocolSelection is the only name grouped under Miscellaneous.
		/// </summary>
		public struct Miscellaneous
		{
			public const string ProtocolSelection = "HostInterface.Miscellaneous.ProtocolSelection";
		}
		public struct MultiDropBus
		{
			public const string DeviceAddress = "HostInterface.MultiDropBus.DeviceAddress";
			public const string TerminalID = "HostInterface.MultiDropBus.TerminalID";
		}
		/// <summary>
		/// NTP follows the DNS server layout and adds a Hostname name per server, plus the Enable
		/// flag at this level.
		/// </summary>
		public struct NTP
		{
			public const string Enable = "HostInterface.NTP.Enable";
			public const string Static = "HostInterface.NTP.Static";
			public struct Server1
			{
				public const string AddressUsage = "HostInterface.NTP.Server1.AddressUsage";
				public const string IPv4Address = "HostInterface.NTP.Server1.IPv4Address";
				public const string IPv6Address = "HostInterface.NTP.Server1.IPv6Address";
				public const string Hostname = "HostInterface.NTP.Server1.Hostname";
			}
			public struct Server2
			{
				public const string AddressUsage = "HostInterface.NTP.Server2.AddressUsage";
				public const string IPv4Address = "HostInterface.NTP.Server2.IPv4Address";
				public const string IPv6Address = "HostInterface.NTP.Server2.IPv6Address";
				public const string Hostname = "HostInterface.NTP.Server2.Hostname";
			}
		}
		/// <summary>
		/// Enable_TLS is the only name here, and its value is
		/// "HostInterface.NetworkProtocol.Enable_TLS".
		/// </summary>
		public struct NetworkProtocol
		{
			public const string Enable_TLS = "HostInterface.NetworkProtocol.Enable_TLS";
		}
		/// <summary>
		/// Serial names cover line parameters, bus addressing and a separate FlashloaderBaudrate.
		/// FlashloaderBaudrate is its own string, distinct from Baudrate.
		/// </summary>
		public struct Serial
		{
			public const string BusAddress = "HostInterface.Serial.BusAddress";
			public const string Baudrate = "HostInterface.Serial.Baudrate";
			public const string Frame = "HostInterface.Serial.Frame";
			public const string Parity = "HostInterface.Serial.Parity";
			public const string Databits = "HostInterface.Serial.Databits";
			public const string Stopbits = "HostInterface.Serial.Stopbits";
			public const string ProtocolStartSynchronizationTime = "HostInterface.Serial.ProtocolStartSynchronizationTime";
			public const string FlashloaderBaudrate = "HostInterface.Serial.FlashloaderBaudrate";
			/// <summary>
			/// This RS4xx struct sits under Serial and is unrelated to the top-level Enable_RS4xx
			/// flag name. The two values differ by the ".Serial.RS4xx" path.
			/// </summary>
			public struct RS4xx
			{
				public const string Enable_TerminationResistors = "HostInterface.Serial.RS4xx.Enable_TerminationResistors";
			}
		}
		/// <summary>
		/// Enable_UniformDeviceID is the only name placed directly in USB, and the keystroke timing
		/// name is nested in USB.HID.
		/// </summary>
		public struct USB
		{
			public const string Enable_UniformDeviceID = "HostInterface.USB.Enable_UniformDeviceID";
			public struct HID
			{
				/// <summary>
				/// The field and value use "KeyStroke_Delay" with an underscore, unlike the
				/// Bluetooth "KeyStrokeDelay" names. A search by one spelling will not find the
				/// other.
				/// </summary>
				public const string KeyStroke_Delay = "HostInterface.USB.HID.KeyStroke_Delay";
			}
		}
		/// <summary>
		/// WLAN groups its general radio names at this level and nests access point, hostname,
		/// addressing, keepalive and security names below.
		/// </summary>
		public struct WLAN
		{
			public const string PortNumber = "HostInterface.WLAN.PortNumber";
			public const string NetworkType = "HostInterface.WLAN.NetworkType";
			public const string AdHocChannel = "HostInterface.WLAN.AdHocChannel";
			public const string FrequencyBand = "HostInterface.WLAN.FrequencyBand";
			public const string Region = "HostInterface.WLAN.Region";
			/// <summary>
			/// AccessPoint holds Channel, SecurityMode and Enable_HTTPServer. This Channel is a
			/// different name from the AdHocChannel name one level up.
			/// </summary>
			public struct AccessPoint
			{
				public const string Channel = "HostInterface.WLAN.AccessPoint.Channel";
				public const string SecurityMode = "HostInterface.WLAN.AccessPoint.SecurityMode";
				public const string Enable_HTTPServer = "HostInterface.WLAN.AccessPoint.Enable_HTTPServer";
			}
			public struct Hostname
			{
				public const string Enable = "HostInterface.WLAN.Hostname.Enable";
				public const string Length = "HostInterface.WLAN.Hostname.Length";
				public const string Name = "HostInterface.WLAN.Hostname.Name";
			}
			/// <summary>
			/// Unlike LAN, the WLAN IPv4 group holds its own DNS1 and DNS2 names and a nested
			/// Remote endpoint, instead of using HostInterface.DNS and LAN.Remote.
			/// </summary>
			public struct IPv4
			{
				public const string Enable_IPv4 = "HostInterface.WLAN.IPv4.Enable_IPv4";
				public const string IPAddress = "HostInterface.WLAN.IPv4.IPAddress";
				public const string PortNumber = "HostInterface.WLAN.IPv4.PortNumber";
				public const string SubnetMask = "HostInterface.WLAN.IPv4.SubnetMask";
				public const string GatewayAddress = "HostInterface.WLAN.IPv4.GatewayAddress";
				public const string DNS1 = "HostInterface.WLAN.IPv4.DNS1";
				public const string DNS2 = "HostInterface.WLAN.IPv4.DNS2";
				public const string Enable_DHCP = "HostInterface.WLAN.IPv4.Enable_DHCP";
				public const string TCP_UserTimeout = "HostInterface.WLAN.IPv4.TCP_UserTimeout";
				/// <summary>
				/// Only one remote endpoint is named for WLAN, with no channel number in the path.
				/// Its value prefix is "HostInterface.WLAN.IPv4.Remote".
				/// </summary>
				public struct Remote
				{
					public const string IPAddress = "HostInterface.WLAN.IPv4.Remote.IPAddress";
					public const string PortNumber = "HostInterface.WLAN.IPv4.Remote.PortNumber";
					public const string ConnectionHoldTime = "HostInterface.WLAN.IPv4.Remote.ConnectionHoldTime";
					public const string Hostname = "HostInterface.WLAN.IPv4.Remote.Hostname";
				}
			}
			public struct Keepalive
			{
				public const string Enable = "HostInterface.WLAN.Keepalive.Enable";
				public const string RetransmissionCount = "HostInterface.WLAN.Keepalive.RetransmissionCount";
				public const string IdleTime = "HostInterface.WLAN.Keepalive.IdleTime";
				public const string IntervalTime = "HostInterface.WLAN.Keepalive.IntervalTime";
			}
			/// <summary>
			/// AuthenticationType and EncryptionType sit beside per-scheme groups (EAP, WEP, WPA,
			/// WPA2). Each scheme declares its own KeyLength and Key names.
			/// </summary>
			public struct Security
			{
				public const string AuthenticationType = "HostInterface.WLAN.Security.AuthenticationType";
				public const string EncryptionType = "HostInterface.WLAN.Security.EncryptionType";
				/// <summary>
				/// UserID and UserPassword here are only the names of settings, not stored values.
				/// </summary>
				public struct EAP
				{
					public const string Method = "HostInterface.WLAN.Security.EAP.Method";
					public const string InnerMethod = "HostInterface.WLAN.Security.EAP.InnerMethod";
					public const string UserID = "HostInterface.WLAN.Security.EAP.UserID";
					public const string UserPassword = "HostInterface.WLAN.Security.EAP.UserPassword";
					public const string Enable_OKC = "HostInterface.WLAN.Security.EAP.Enable_OKC";
				}
				/// <summary>
				/// The SSID group repeats the Enable, Length and value pattern used by the Hostname
				/// groups.
				/// </summary>
				public struct ServiceSetIdentifier
				{
					public const string Enable = "HostInterface.WLAN.Security.ServiceSetIdentifier.Enable";
					public const string Length = "HostInterface.WLAN.Security.ServiceSetIdentifier.Length";
					public const string SSID = "HostInterface.WLAN.Security.ServiceSetIdentifier.SSID";
				}
				public struct WEP
				{
					public const string KeyLength = "HostInterface.WLAN.Security.WEP.KeyLength";
					public const string Key = "HostInterface.WLAN.Security.WEP.Key";
				}
				public struct WPA
				{
					public const string KeyLength = "HostInterface.WLAN.Security.WPA.KeyLength";
					public const string Key = "HostInterface.WLAN.Security.WPA.Key";
				}
				/// <summary>
				/// WPA2 repeats the KeyLength and Key pair used by WEP and WPA. The scheme segment
				/// in the value, such as "WPA2", is what keeps the three sets of names distinct.
				/// </summary>
				public struct WPA2
				{
					public const string KeyLength = "HostInterface.WLAN.Security.WPA2.KeyLength";
					public const string Key = "HostInterface.WLAN.Security.WPA2.Key";
				}
			}
		}
	}
}
