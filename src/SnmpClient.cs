/*
 * Request builds a message by nesting Tlv calls (message, PDU, variable-binding list, one
 * binding), sends it as one UDP datagram on a socket of its own, and waits for one reply. It then
 * takes the reply apart with ReadSequence and Value and decodes the single binding's name and
 * value. Get and GetNext differ only in the PDU tag, and GetNext also hands back the name that
 * answered. An instance keeps only address, community and timeout, so its calls need no order;
 * request ids come from one generator shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using WelmeRen;

namespace Com.Intermec.SmartSystem
{
	/// <summary>
	/// SNMP version 1 client: GET and GET-NEXT of one object over UDP port 161 of a device, with
	/// the given community, BER encoded. Values come back as int (INTEGER), byte[] (OCTET STRING),
	/// long (Counter, Gauge, TimeTicks), a dotted string (OBJECT IDENTIFIER, IpAddress) or null.
	/// No reply within Timeout milliseconds, an error status or a malformed reply throws
	/// SnmpException.
	/// </summary>
	public class SnmpClient
	{
		private const int SnmpPort = 161;
		private const byte GetRequest = 0xA0;
		private const byte GetNextRequest = 0xA1;
		private const byte GetResponse = 0xA2;
		private const int NoSuchName = 2;

		private string m_sIpAddress;
		private string m_sCommunity;
		/// <summary>
		/// Milliseconds, used as the socket's receive timeout; 0 makes Receive wait without limit.
		/// </summary>
		private int m_nTimeout = 2000;
		/// <summary>
		/// Next(1, int.MaxValue) gives ids from 1 to int.MaxValue - 1, so every id is encoded as a
		/// positive INTEGER.
		/// </summary>
		private static Random m_Random = new Random();

		public SnmpClient(string ipAddress, string community)
		{
			m_sIpAddress = ipAddress;
			m_sCommunity = community;
		}

		public int Timeout
		{
			get { return m_nTimeout; }
			set { m_nTimeout = value; }
		}

		public object Get(string oid)
		{
			string answered;
			return Request(GetRequest, oid, out answered);
		}

		/// <summary>
		/// Reads the object that follows oid; oid is moved on to the one that answered, or to null
		/// past the last object of the agent (SNMPv1 answers that with noSuchName).
		/// </summary>
		public object GetNext(ref string oid)
		{
			// The old oid goes into the request as a value before the out parameter writes the
			// answered name back over the same variable.
			return Request(GetNextRequest, oid, out oid);
		}

		/// <summary>
		/// An OCTET STRING as text; other values as their usual text.
		/// </summary>
		public static string AsString(object value)
		{
			// A null value gives an empty string, since Convert.ToString of a null object is
			// empty.
			return value is byte[] ? Encoding.UTF8.GetString((byte[])value) : Convert.ToString(value);
		}

		private object Request(byte pduType, string oid, out string answeredOid)
		{
			int requestId = m_Random.Next(1, int.MaxValue);
			// One binding of the OID and a NULL (05 00), which is the empty value slot a request
			// carries.
			byte[] varBind = Tlv(0x30, Tlv(0x30, Tlv(0x06, EncodeOid(oid)), new byte[] { 0x05, 0x00 }));
			// Request id, then error-status 0 and error-index 0, then the binding list.
			byte[] pdu = Tlv(pduType, Tlv(0x02, EncodeInteger(requestId)), Tlv(0x02, EncodeInteger(0)), Tlv(0x02, EncodeInteger(0)), varBind);
			// Version 0 marks SNMPv1; a null community is sent as an empty one.
			byte[] message = Tlv(0x30, Tlv(0x02, EncodeInteger(0)), Tlv(0x04, Encoding.ASCII.GetBytes(m_sCommunity ?? "")), pdu);
			byte[] reply;
			using (UdpClient udp = new UdpClient())
			{
				try
				{
					udp.Client.ReceiveTimeout = m_nTimeout;
					// Connect also limits Receive to datagrams from this device; a name that
					// cannot be resolved throws SocketException here too.
					udp.Connect(m_sIpAddress, SnmpPort);
					udp.Send(message, message.Length);
					IPEndPoint from = null;
					reply = udp.Receive(ref from);
				}
				catch (SocketException e)
				{
					throw new SnmpException("No SNMP reply from " + m_sIpAddress + " for " + oid + ": " + e.Message, e);
				}
			}
			try
			{
				int position = 0;
				// parts[0] is the version and parts[1] the community, so parts[2] is the PDU;
				// position is reset because each ReadSequence starts on a new array.
				List<byte[]> parts = ReadSequence(reply, ref position, 0x30);
				position = 0;
				List<byte[]> response = ReadSequence(parts[2], ref position, GetResponse);
				// A reply to an earlier, timed-out request would carry a different id, so it is
				// refused and not read as this answer.
				if (DecodeInteger(Value(response[0], 0x02)) != requestId)
				{
					throw new SnmpException("The SNMP reply from " + m_sIpAddress + " answers another request.");
				}
				long errorStatus = DecodeInteger(Value(response[1], 0x02));
				if (errorStatus == NoSuchName && pduType == GetNextRequest)
				{
					answeredOid = null;
					return null;
				}
				if (errorStatus != 0)
				{
					throw new SnmpException("SNMP error status " + errorStatus + " from " + m_sIpAddress + " for " + oid + ".");
				}
				position = 0;
				List<byte[]> bindings = ReadSequence(response[3], ref position, 0x30);
				position = 0;
				List<byte[]> binding = ReadSequence(bindings[0], ref position, 0x30);
				answeredOid = DecodeOid(Value(binding[0], 0x06));
				return DecodeValue(binding[1]);
			}
			catch (SnmpException)
			{
				// Rethrown as it is, so the tag and status messages are not wrapped as a malformed
				// reply.
				throw;
			}
			catch (Exception e)
			{
				// A truncated or cut-short reply ends up here, for example as an index out of
				// range in ReadTlv.
				throw new SnmpException("Malformed SNMP reply from " + m_sIpAddress + ".", e);
			}
		}

		private static byte[] Tlv(byte tag, params byte[][] contents)
		{
			List<byte> bytes = new List<byte>();
			foreach (byte[] content in contents)
			{
				bytes.AddRange(content);
			}
			List<byte> tlv = new List<byte>();
			tlv.Add(tag);
			// Short form below 128 bytes; otherwise 0x82 and two length bytes, so 200 bytes of
			// content give 30 82 00 C8.
			if (bytes.Count < 0x80)
			{
				tlv.Add((byte)bytes.Count);
			}
			else
			{
				tlv.Add(0x82);
				tlv.Add((byte)(bytes.Count >> 8));
				tlv.Add((byte)bytes.Count);
			}
			tlv.AddRange(bytes);
			return tlv.ToArray();
		}

		/// <summary>
		/// Minimal two's complement: 0 gives 00, 128 gives 00 80 (the 00 keeps it positive), -129
		/// gives FF 7F.
		/// </summary>
		private static byte[] EncodeInteger(long value)
		{
			List<byte> bytes = new List<byte>();
			do
			{
				bytes.Insert(0, (byte)value);
				value >>= 8;
			}
			while (!((value == 0 && bytes[0] < 0x80) || (value == -1 && bytes[0] >= 0x80)));
			return bytes.ToArray();
		}

		private static byte[] EncodeOid(string oid)
		{
			string[] arcs = oid.Trim('.').Split('.');
			List<byte> bytes = new List<byte>();
			bytes.Add((byte)(40 * int.Parse(arcs[0]) + int.Parse(arcs[1])));
			for (int i = 2; i < arcs.Length; i++)
			{
				uint arc = uint.Parse(arcs[i]);
				List<byte> encoded = new List<byte>();
				encoded.Add((byte)(arc & 0x7F));
				// Base 128 with the high bit set on every byte but the last: 311 becomes 0x82
				// 0x37.
				for (arc >>= 7; arc != 0; arc >>= 7)
				{
					encoded.Insert(0, (byte)(0x80 | (arc & 0x7F)));
				}
				bytes.AddRange(encoded);
			}
			return bytes.ToArray();
		}

		/// <summary>
		/// Reads the TLV at position, which must have the given tag, and gives each TLV inside it.
		/// </summary>
		private static List<byte[]> ReadSequence(byte[] data, ref int position, byte tag)
		{
			byte[] contents = Value(ReadTlv(data, ref position), tag);
			List<byte[]> items = new List<byte[]>();
			int inner = 0;
			while (inner < contents.Length)
			{
				items.Add(ReadTlv(contents, ref inner));
			}
			return items;
		}

		private static byte[] ReadTlv(byte[] data, ref int position)
		{
			int start = position++;
			// A length of 0x80 or more gives the number of length bytes that follow: 82 01 2C
			// means 300.
			int length = data[position++];
			if (length >= 0x80)
			{
				int count = length & 0x7F;
				length = 0;
				while (count-- > 0)
				{
					length = (length << 8) | data[position++];
				}
			}
			int headerLength = position - start;
			// The returned array keeps the header, which Value strips again by reading the length
			// byte.
			byte[] tlv = new byte[headerLength + length];
			Array.Copy(data, start, tlv, 0, tlv.Length);
			position += length;
			return tlv;
		}

		private static byte[] Value(byte[] tlv, byte tag)
		{
			if (tlv[0] != tag)
			{
				throw new SnmpException("Unexpected BER tag " + tlv[0] + " where " + tag + " was expected.");
			}
			int headerLength = tlv[1] < 0x80 ? 2 : 2 + (tlv[1] & 0x7F);
			byte[] value = new byte[tlv.Length - headerLength];
			Array.Copy(tlv, headerLength, value, 0, value.Length);
			return value;
		}

		private static long DecodeInteger(byte[] value)
		{
			// Starts from -1 when the top bit is set so the sign carries: FF 7F decodes to -129.
			long result = value.Length > 0 && value[0] >= 0x80 ? -1 : 0;
			foreach (byte b in value)
			{
				result = (result << 8) | b;
			}
			return result;
		}

		private static string DecodeOid(byte[] value)
		{
			// Undoes the 40 * X + Y of the first byte: 0x2B gives "1.3".
			StringBuilder oid = new StringBuilder((value[0] / 40) + "." + (value[0] % 40));
			long arc = 0;
			for (int i = 1; i < value.Length; i++)
			{
				// Seven bits at a time until a byte without the high bit ends the arc.
				arc = (arc << 7) | (uint)(value[i] & 0x7F);
				if ((value[i] & 0x80) == 0)
				{
					oid.Append(".").Append(arc);
					arc = 0;
				}
			}
			return oid.ToString();
		}

		private static object DecodeValue(byte[] tlv)
		{
			switch (tlv[0])
			{
				case 0x02:
					return (int)DecodeInteger(Value(tlv, 0x02));
				case 0x04:
					return Value(tlv, 0x04);
				case 0x05:
					// A binding with no value, such as the NULL slot of a request, gives null.
					return null;
				case 0x06:
					return DecodeOid(Value(tlv, 0x06));
				case 0x40:
					// The four bytes of an IpAddress become a dotted address.
					return new IPAddress(Value(tlv, 0x40)).ToString();
				case 0x41:
				case 0x42:
				case 0x43:
					// Counter, Gauge and TimeTicks are unsigned, so no sign is carried: FF FF
					// gives 65535, not -1.
					byte[] unsigned = Value(tlv, tlv[0]);
					long result = 0;
					foreach (byte b in unsigned)
					{
						result = (result << 8) | b;
					}
					return result;
				default:
					throw new SnmpException("Unsupported SNMP value type " + tlv[0] + ".");
			}
		}
	}
}
