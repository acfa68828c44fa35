namespace ZALVEBEX.DataHandling
{
	/// <summary>
	/// Wire byte orders. The word-swapped orders apply to 4- and 8-byte values only.
	/// </summary>
	public enum ByteOrder
	{
		BigEndian,
		LittleEndian,
		BigEndianLowWordFirst,
		LittleEndianHighWordFirst
	}

	public enum DataFormat
	{
		Binary,
		BCD
	}

	public enum DataType
	{
		BOOL,
		Integer,
		INT,
		UINT,
		DINT,
		UDINT,
		REAL,
		STRING
	}

	public enum SignFormat
	{
		TwosComplement,
		Unsigned,
		MSB
	}

	public enum StringFormat
	{
		ASCII,
		UTF8,
		UTF16,
		Shift_JIS
	}
}
