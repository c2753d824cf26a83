/// <summary>
/// Plain mutable holder for one record's lengths, addresses, type and checksum.
/// </summary>
class T_HEX_RECORD
{
	public uint RecDataLen;
	public uint Address;
	public uint MaxAddress;
	public uint MinAddress;
	public uint RecType;
	public uint CheckSum;
	public uint ExtSegAddress;
	public uint ExtLinAddress;
}
