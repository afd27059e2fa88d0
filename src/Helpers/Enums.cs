namespace SOS_tool.Helpers
{
    //Typ urządzenia z pola DETY=
    enum DEVICE_TYPE
    {
        Perfect_SOS_AI = 1
    }

    //Producent urządzenia z pola DEVI=
    enum DEVICE_MANUFACTURER
    {
        RENLABEX_System = 1,
        Quasatro = 2
    }

    enum FIRMWARE_PROPERTIES
    {
        UNDEFINED_VERSION = -1
    }

    //Tryb pracy urządzenia z pola MODE= (jedna cyfra szesnastkowa)
    enum eDeviceOperationMode
    {
        normal = 0,
        slave = 1,
        bootloader = 2
    }

    //Stan urządzenia z pola CONF=
    enum eAPPStatus
    {
        fsBOOT = 1
    }

    //Odpowiedź bootloadera z pola BCMD= (jedna cyfra dziesiętna)
    enum eTransactions
    {
        trcCapt = 1,
        trcRead = 2,
        trcEras = 3,
        trcSucc = 4
    }
}
