/*
 * Builds a WAV header in steps. The constructor fills the four tags and a format chunk size of 16,
 * setFormat fills the audio fields, setDataSize sets both sizes, and getHeaderData marshals the
 * result to 44 bytes. Fields left unset stay zero.
 */
namespace DRATARO.Utils
{
    public class WAV
    {
        WAVHeaderStruct header;

        public WAV()
        {
            header = new WAVHeaderStruct();
            header.fileFlag = new char[4] { 'R', 'I', 'F', 'F' };
            header.fileType = new char[4] { 'W', 'A', 'V', 'E' };
            header.formatFlag = new char[4] { 'f', 'm', 't', ' ' };
            header.formatSize = 16;
            header.dataId = new char[4] { 'd', 'a', 't', 'a' };
        }

        public void setFormat(short audioFormat,short channels,int sampleRate,short bitsPerSample)
        {
            header.audioFormat = audioFormat;
            header.channels = channels;
            header.sampleRate = sampleRate;
            // Example: 44100 Hz, 2 channels and 16 bits give a byteRate of 176400 and a blockAlign
            // of 4.
            header.byteRate = sampleRate * channels * bitsPerSample / 8;
            header.blockAlign = (short)(channels * bitsPerSample / 8);
            header.bitsPerSample = bitsPerSample;
        }

        public void setDataSize(int size)
        {
            header.dataSize = size;
            // 36 is the header's 44 bytes minus the 8 bytes of the tag and this size field, so
            // 1000 data bytes give 1036.
            header.fileSize = size + 36;
        }

        public byte[] getHeaderData()
        {
            return Utils.StructTool.StructToBytes(header);
        }
    }
}
