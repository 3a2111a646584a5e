/*
 * The device protocol's frame head and command bytes, and the values that some commands carry.
 * Where a frame comment in Send.cs gives a command byte, that byte is used; the commands whose
 * comments give none, or repeat another command's byte, have bytes of their own so that every
 * reply can be told apart by its command byte. The UDP channel numbers its own messages, as
 * UdpServer's listener reads them: 1 the discovery broadcast and the device's announcement, 2 the
 * password check.
 */
namespace DRATARO.Connect
{
    public static class Protocol
    {
        public const byte Head = 0x02;
        public const byte UdpBroadcast = 0x01;
        public const byte UdpPasswordChange = 0x02;
        public const byte OtherControl = 0x03;
        public const byte LanChange = 0x04;
        public const byte Reset = 0x05;
        public const byte SwitchParameter = 0x06;
        public const byte UdpConnect = 0x01;
        public const byte UdpPasswordCheck = 0x02;
        public const byte ClockSet = 0x09;
        public const byte Connect = 0x0A;
        public const byte MatchCode = 0x0B;
        public const byte QueryVersion = 0x0C;
        public const byte QueryParameter = 0x0D;
        public const byte Angle = 0x0E;
        public const byte DeviceName = 0x0F;
        public const byte FirmwareUpdate = 0x10;
        public const byte FileSend = 0x11;
        public const byte BinSend = 0x12;
        public const byte FileHeaderSend = 0x13;
        public const byte NoticeAudio = 0x14;
        public const byte Brightness = 0x15;
        public const byte GetBinParam = 0x16;
        public const byte SetCoord = 0x17;
        public const byte PlayList = 0x18;
        public const byte DeleteFile = 0x19;
        public const byte MoveFile = 0x1A;
        public const byte ChangeFile = 0x1B;
        public const byte PlayControl = 0x1C;
        public const byte Group = 0x1D;
        public const byte JointModel = 0x1E;
        public const byte SelectDevice = 0x1F;
        public const byte LampTest = 0x20;
        public const byte Projection = 0x21;
        public const byte Heart = 0x22;
        public const byte GetSpeed = 0x23;
        public const byte BleVolume = 0x24;
        public const byte OnOff = 0x25;
        public const byte GestureControl = 0x26;
        public const byte DisplayMode = 0x27;
        public const byte Transcoding = 0x28;
        /// <summary>
        /// First byte of each projection packet on the data channel.
        /// </summary>
        public const byte ProHeader = 0xAA;
    }

    // Info.display_mode: 0 is the high-brightness mode and 1 true colour.
    public enum DisplayMode
    {
        High = 0,
        True = 1,
    }

    /// <summary>
    /// The first value of the Bluetooth/volume command: 0 and 1 switch Bluetooth off and on,
    /// BleConfig starts its pairing set-up and BleVolume sets the volume.
    /// </summary>
    public enum UartInstruct
    {
        BleConfig = 2,
        BleVolume = 3,
    }

    // The feature switches of the parameter reply, one bit each: 1 disables the feature.
    public enum AutoDisable { Normal = 0, Disable = 1 }

    public enum TimingSwitchDisable { Normal = 0, Disable = 1 }

    public enum SyncDisable { Normal = 0, Disable = 1 }

    public enum RemoteDisable { Normal = 0, Disable = 1 }

    public enum RouterDisable { Normal = 0, Disable = 1 }

    public enum ClickControlDisable { Normal = 0, Disable = 1 }

    public enum VoiceDisable { Normal = 0, Disable = 1 }

    public enum GestureDisable { Normal = 0, Disable = 1 }

    // Info.gesture_control: 0xFF is control by hand gestures, 0 by dragging the progress bar.
    public enum GestureControl
    {
        Disable = 0x00,
        Enable = 0xFF,
    }
}
