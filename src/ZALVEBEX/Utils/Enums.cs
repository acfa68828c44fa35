/*
 * Turns configuration strings into enum values by exact, case-sensitive matching and never throws:
 * any unrecognised string, null included, falls to a fixed default.
 */
using ZALVEBEX.DataHandling;


namespace ZALVEBEX.Utils
{
	public class Enums
	{
		public static ByteOrder ParseByteOrder(string str)
		{
		    // The big-endian HighWordFirst and little-endian LowWordFirst names describe the plain
		    // orders, so they map to BigEndian and LittleEndian; unknown text gives LittleEndian.
		    switch (str)
		    {
		        case "BigEndian":                   return ByteOrder.BigEndian;
		        case "LittleEndian":                return ByteOrder.LittleEndian;
                case "BigEndianLowWordFirst":       return ByteOrder.BigEndianLowWordFirst;
                case "BigEndianHighWordFirst":      return ByteOrder.BigEndian;
                case "LittleEndianLowWordFirst":    return ByteOrder.LittleEndian;
                case "LittleEndianHighWordFirst":   return ByteOrder.LittleEndianHighWordFirst;
		        default:                            return ByteOrder.LittleEndian;
		    }
        }

		public static DataFormat ParseDataFormat(string str)
		{
			switch (str)
			{
				// Only "Bin" and "BCD" are recognised; the enum name "Binary" itself falls to the
				// default, which is also Binary.
				case "Bin":		    return DataFormat.Binary;
				case "BCD":			return DataFormat.BCD;
				default:			return DataFormat.Binary;
			}
		}

		public static DataType ParseDataType(string str)
		{
			// Unknown type names become STRING rather than any numeric type.
			switch (str)
			{
                case "BOOL":        return DataType.BOOL;
				case "Integer":     return DataType.Integer;
                case "INT":			return DataType.INT;
				case "UINT":		return DataType.UINT;
				case "DINT":		return DataType.DINT;
				case "UDINT":		return DataType.UDINT;
				case "REAL":		return DataType.REAL;
				case "STRING":		return DataType.STRING;
				default:			return DataType.STRING;
			}
		}

		public static SignFormat ParseSignFormat(string str)
		{
			switch (str)
			{
				case "TwosComplement":  return SignFormat.TwosComplement;
				case "Unsigned":		return SignFormat.Unsigned;
				case "MSB":				return SignFormat.MSB;
				default:				return SignFormat.TwosComplement;
			}
		}

		public static StringFormat ParseStringFormat(string str)
		{
			switch (str)
			{
				case "ASCII":       return StringFormat.ASCII;
				case "UTF8":        return StringFormat.UTF8;
				case "UTF16":       return StringFormat.UTF16;
				case "Shift_JIS":   return StringFormat.Shift_JIS;
				default:			return StringFormat.ASCII;
			}
		}
	}
}
