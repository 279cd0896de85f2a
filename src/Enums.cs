namespace com.mivolix.pos.driver
{
    // ---------------------------------------------------------------------------
    // 戻り値: what every call of the device library returns (errors are negative,
    // since BiOpenMonPrinter returns a handle or an error in one int)
    // ---------------------------------------------------------------------------
    public enum ErrorCode
    {
        SUCCESS = 0,
        ERR_PARAM = -1,
        ERR_HANDLE = -2,
        ERR_OPENED = -3,
        ERR_LOCKED = -4,
        ERR_NOT_FOUND = -5,
        ERR_NO_DOCUMENT = -6,
        ERR_BUFFER = -7,
        ERR_FULL = -8,
        ERR_DISABLED = -9
    }

    // インクの種類: the cartridge that InkInfo asks about
    public enum InkType
    {
        BLACK = 1,
        RED = 2
    }

    // MF: what happens to the document after the function ends
    public enum MfEjectType
    {
        EJECT = 0,
        WAIT = 1
    }

    public enum MfNVMemory
    {
        NOT_USE = 0,
        USE = 1
    }

    // Index of MFBase.BuzzerHz and MFBase.BuzzerCount (0 to 2)
    public enum MfBuzzerType
    {
        SUCCESS = 0,
        ERROR = 1,
        WARNING = 2
    }

    public enum MfBuzzerHz
    {
        LOW = 1,
        HIGH = 2
    }

    public enum MfBuzzerCount
    {
        ONE = 1,
        TWO = 2
    }
}
