/*
 * Holds the values of one receipt as plain string properties with no logic, most of them in _ARA
 * and _EN pairs, plus some unpaired ones such as the dates, times and ECR fields. Every property
 * is an auto-property that stays null until a caller sets it, and nothing in the class checks,
 * parses or formats the values.
 */
namespace MeldeTor
{
    public class ReceiptData
    {
        public string MerchantName_ARA { get; set; }
        public string MerchantName_EN { get; set; }
        public string Address_ARA { get; set; }
        public string Address_EN { get; set; }
        public string City_ARA { get; set; }
        public string City_EN { get; set; }
        public string StartDate { get; set; }
        public string StartTime { get; set; }
        public string ECRIDData { get; set; }
        public string CardType_ARA { get; set; }
        public string CardType_EN { get; set; }
        public string TxnType_ARA { get; set; }
        public string TxnType_EN { get; set; }
        public string TxnTypeTxt_ARA { get; set; }
        /// <summary>
        /// The first member of this pair ends in _AR rather than _ARA, unlike the other paired
        /// properties.
        /// </summary>
        public string TransAmount_AR { get; set; }
        public string TxnTypeTxt_EN { get; set; }
        public string TransAmount_EN { get; set; }
        public string Resp_ARA { get; set; }
        public string Resp_EN { get; set; }
        public string RespTxt_ARA { get; set; }
        public string RespTxt_EN { get; set; }
        public string SignTxt1_ARA { get; set; }
        public string SignTxt1_EN { get; set; }
        /// <summary>
        /// SignTxt has no suffixed counterpart and stands alone beside the SignTxt1 and SignTxt2
        /// pairs.
        /// </summary>
        public string SignTxt { get; set; }
        public string SignTxt2_ARA { get; set; }
        public string SignTxt2_EN { get; set; }
        public string AuthCode_ARA { get; set; }
        public string AuthCode_EN { get; set; }
        public string AuthText_ARA { get; set; }
        public string AuthText_EN { get; set; }
        public string EndDate { get; set; }
        public string EndTime { get; set; }
        public string FtrMada1_ARA { get; set; }
        public string FtrMada1_EN { get; set; }
        public string FtrMada2_ARA { get; set; }
        public string FtrMada2_EN { get; set; }
        public string Retailer_ARA { get; set; }
        public string Retailer_EN { get; set; }
        public string ECR_EMVData { get; set; }

    }



}
