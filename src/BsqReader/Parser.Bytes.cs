namespace BsqReader
{
    public partial class Parser
    {
        private partial class Bytes
        {
            // uint32 character count, the ASCII characters, then padding to the next uint32
            public string ReadAsciiString()
            {
                uint count = ReadUInt32();
                char[] chars = new char[count];
                for (int i = 0; i < count; i++)
                {
                    chars[i] = (char)ReadByte();
                }
                if (count % 4 != 0)
                {
                    // align to uint32
                    this.Advance((int)(4 - count % 4));
                }
                return new string(chars);
            }
        }
    }
}
