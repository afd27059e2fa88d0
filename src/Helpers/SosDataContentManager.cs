/*
 * Plain data holder with public fields and no logic beyond GetCommandStatus, which returns btlCmd.
 * Fields prefixed btl belong to the bootloader exchange, fields prefixed app to the running device
 * firmware, alongside output, horn and status values.
 */
namespace SOS_tool.Helpers
{
    class SosDataContentManager
    {
        //dane z modułu bootloader
        public int btlCmd;
        public int btlAddr;
        public string btlData;
        public int btlCrc;
        public int btlErrCode;

        //dane z oprogramowania urządzenia
        public int appDevType;
        public int appDevId;
        public string appDevVer;
        public int appSensVal;
        public int appSensTime;
        public int appNoSensTime;
        public int appChActiveTime;
        public bool appLogging;
        public int appHornSens;
        public int appHornSensTime;
        public string appLastChangeDate;

        public int outMode;
        public int hornMode;
        public int appStatus;
        public string appLogContent;
        public bool appNewLogContent;

        public int GetCommandStatus()
        {
            return btlCmd;
        }
    }
}
