
namespace DRATARO.Utils
{
    class Pov
    {
        private static int C_HANG_LED = 168;
        private static int C_PWM_BIT = 8;
        private static int C_HANG_MAX = 896;
        private static int C_LED_TIAO = 4;
        /// <summary>
        /// (84*3)*8*896/4 = 451,584 bytes, the same size as the input frame, held as 225,792 ushort
        /// words.
        /// </summary>
        private static int C_MCU_ZHEN_DATAMAX = (C_HANG_LED / 2 * 3) * C_PWM_BIT * C_HANG_MAX / C_LED_TIAO;
        /// <summary>
        /// Each table holds one bit per nibble of a word: the entry picked by n1 selects the
        /// nibble, and the table selects the bit within it, with mod1 taking the first quarter of a
        /// line's bytes and mod4 the last.
        /// </summary>
        private static ushort[] mcu_dat_mod1 = { 0x0008, 0x0080, 0x0800, 0x8000 };
        private static ushort[] mcu_dat_mod2 = { 0x0004, 0x0040, 0x0400, 0x4000 };
        private static ushort[] mcu_dat_mod3 = { 0x0002, 0x0020, 0x0200, 0x2000 };
        private static ushort[] mcu_dat_mod4 = { 0x0001, 0x0010, 0x0100, 0x1000 };

        /// <summary>
        /// Convert DRATARO original display data to MCU serial data
        /// </summary>
        /// <param name="pixels">DRATARO original display data</param>
        /// <returns>MCU serial data</returns>
        public static byte[] Transverter(byte[] pixels)
        {
            ushort[] mcu_dat_t = new ushort[(C_MCU_ZHEN_DATAMAX) / 2];
            int index_h = 0, n1 = 0;
            int index_i = 0, j;
            byte bit_t;
            int n_byte = C_HANG_LED * 3;

            // With 168 LEDs a line has 504 bytes, so n2, n3 and n4 are 126, 252 and 378, the
            // starts of its second, third and fourth quarters.
            int n2 = n_byte / C_LED_TIAO;
            int n3 = (n_byte * 2) / C_LED_TIAO;
            int n4 = (n_byte * 3) / C_LED_TIAO;
            for (int ledtiaoi = 0; ledtiaoi < C_LED_TIAO; ledtiaoi++)
            {
                // Every pass rewrites the same 225,792 words (224 lines × 8 planes × 126) and ORs
                // in only its own nibble, which relies on the array starting zeroed from new.
                index_i = 0;
                for (int huanghangi = 0; huanghangi < (C_HANG_MAX / C_LED_TIAO); huanghangi++)
                {
                    bit_t = 0x80;
                    // Planes run from bit 0x80 down to 0x01; within one plane, word j takes that
                    // bit from bytes j, j+126, j+252 and j+378 of the line.
                    for (int bit_xh = 0; bit_xh < C_PWM_BIT; bit_xh++)
                    {
                        for (j = 0; j < n2; j++)
                        {
                            int bit_xh1 = index_h * n_byte + j;
                            if ((pixels[bit_xh1 + n4] & bit_t) > 0)
                            {
                                mcu_dat_t[index_i] |= mcu_dat_mod4[n1];
                            }
                            if ((pixels[bit_xh1 + n3] & bit_t) > 0)
                            {
                                mcu_dat_t[index_i] |= mcu_dat_mod3[n1];
                            }
                            if ((pixels[bit_xh1 + n2] & bit_t) > 0)
                            {
                                mcu_dat_t[index_i] |= mcu_dat_mod2[n1];
                            }
                            if ((pixels[bit_xh1] & bit_t) > 0)
                            {
                                mcu_dat_t[index_i] |= mcu_dat_mod1[n1];
                            }
                            index_i++;
                        }
                        bit_t >>= 1;
                        bit_t &= 0x7f;
                    }
                    index_h--;
                    if (index_h < 0)
                    {
                        index_h = C_HANG_MAX - 1;
                    }
                }
                // n1 goes 0, 3, 2, 1 across the four passes, so pass 0 fills the low nibble
                // (0x000F) and pass 1 the high nibble (0xF000).
                n1--;
                if (n1 < 0)
                {
                    n1 = 3;
                }
            }
            byte[] array = new byte[C_MCU_ZHEN_DATAMAX];
            int count = 0;
            // High byte first: word 0x8421 becomes bytes 0x84, 0x21.
            foreach (ushort value in mcu_dat_t)
            {
                array[count] = (byte)(value >> 8);
                array[count + 1] = (byte)(value & 0xFF);
                count += 2;
            }
            return array;
        }
    }
}
