/*
 * Plain data holders for report views. ReportViewItem carries one device test row as display
 * strings plus a pass flag. ReportViewConfigDetails groups an order code with its operating
 * current and configuration lock status.
 */
using Languages.Resources;
using System;

namespace RentaVik.CommonWpf.Views
{
    public class ReportViewItem
    {
        /// <summary>
        /// Result is set once from isPass: true gives the localized LangStrings.wPassed text and
        /// false gives wFailed. Setting IsPass later does not update Result.
        /// </summary>
        public ReportViewItem(string iD, string deviceName, string basicCode, string serialNumber, string timeStamp, string orderCode, string outCurrent, bool isPass)
        {
            this.ID = iD;
            this.DeviceName = deviceName;
            this.BasicCode = basicCode;
            this.SerialNumber = serialNumber;
            this.IsPass = isPass;
            this.TimeStamp = timeStamp;
            this.OutputCurrent = outCurrent;
            this.OrderCode = orderCode;
            if (isPass) this.Result = LangStrings.wPassed;
            else this.Result = LangStrings.wFailed;
        }

        /// <summary>
        /// These properties raise no change notification, so a bound view only shows the values
        /// present when it binds.
        /// </summary>
        public String ID { get; set; }
        public String DeviceName { get; set; }
        public String BasicCode { get; set; }
        public String SerialNumber { get; set; }
        public String Result { get; set; }
        public Boolean IsPass { get; set; }
        public String TimeStamp { get; set; }
        public String OutputCurrent { get; set; }
        public String OrderCode { get; set; }
    }

    public class ReportViewConfigDetails
    {
        public string OrderCode;
        public string OperatingCurrent;
        public string ConfigurationLockStatus;

        /// <summary>
        /// The parameter order differs from the field order, with the order code passed last.
        /// </summary>
        public ReportViewConfigDetails(string operatingCurrent,string configurationLockStatus, string orderCode)
        {
            OperatingCurrent = operatingCurrent;
            ConfigurationLockStatus = configurationLockStatus;
            OrderCode = orderCode;
        }
    }
}
