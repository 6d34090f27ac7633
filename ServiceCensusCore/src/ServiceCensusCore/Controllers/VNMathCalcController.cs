/*
 * Provides two anonymous arithmetic endpoints for currency amounts given as culture-formatted
 * strings in the query string. Each parses its inputs with NumberStyles.Currency under the culture
 * named by L, computes in decimal, and formats the result with the same culture. Any failure, such
 * as an unknown culture name or an amount that cannot be parsed, is logged and yields the string
 * "0".
 */
using MqUtilsNET;
using System;
using System.Globalization;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    public class VNMathCalcController : Controller
    {
        [AllowAnonymous]
        public string APlusB_Curr()
        {
            try
            {

                decimal val1 = 0;
                decimal val2 = 0;

                string sval1 = MqCenUtils.IfNull(Request.QueryString.Get("V1"));
                string sval2 = MqCenUtils.IfNull(Request.QueryString.Get("V2"));
                string locale = MqCenUtils.IfNull(Request.QueryString.Get("L"));
                MqEventLog.LogInformation("APlusB_Curr: val1=" + sval1 + "; val2=" + sval2 + "; locale=" + locale);
                CultureInfo culture = new CultureInfo(locale);

                MqEventLog.LogInformation("APlusB_Curr: cultureLoc=" + culture.DisplayName);

                // An empty value counts as 0. Example with L=en-US: V1="$1,200.50" and V2="3"
                // parse to 1200.50 and 3, and the action returns "1203.50".
                if (sval1 != "")
                {
                    val1 = Decimal.Parse(sval1, NumberStyles.Currency, culture);
                }

                if (sval2 != "")
                {
                    val2 = Decimal.Parse(sval2, NumberStyles.Currency, culture);
                }
                decimal sum = val1 + val2;

                MqEventLog.LogInformation("APlusB_Curr returning " + sum.ToString(culture));
                return sum.ToString(culture);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return "0";
            }
        }

        [AllowAnonymous]
        public string ATimesB_Curr()
        {
            try
            {

                decimal decimalval = 0;

                // Q is an integer count and V the amount per unit, parsed with the same currency
                // rules as in APlusB_Curr.
                int qty = MqCenUtils.IfNullL(Request.QueryString.Get("Q"));
                string sval = MqCenUtils.IfNull(Request.QueryString.Get("V"));
                string locale = MqCenUtils.IfNull(Request.QueryString.Get("L"));
                MqEventLog.LogInformation("ATimesB_Curr: qty=" + qty + "; val=" + sval + "; locale=" + locale);
                CultureInfo culture = new CultureInfo(locale);

                MqEventLog.LogInformation("ATimesB_Curr: cultureLoc=" + culture.DisplayName);

                if (sval != "")
                {
                    decimalval = Decimal.Parse(sval, NumberStyles.Currency, culture);
                }               
                // The int is widened to decimal, so the product keeps V's scale; Q=3 and V="2.50"
                // under en-US return "7.50".
                decimal mult = qty * decimalval;

                MqEventLog.LogInformation("ATimesB_Curr returning " + mult.ToString(culture));
                return mult.ToString(culture);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return "0";
            }
        }
    }
}
