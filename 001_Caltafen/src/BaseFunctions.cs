/*
 * Registers numeric, logical, string and date functions with an eSolver by name through AddTo,
 * each wrapped in a typed private delegate. Arguments arrive as object and are converted with
 * Convert. Most of these functions catch conversion or math exceptions and return a sentinel (0,
 * -1 or "") instead of throwing. Dates are carried as decimals shaped yyyyMMdd, with an optional
 * HHmmss fraction. The date helpers split such a decimal arithmetically, rebuild a DateTime from a
 * yyyy/MM/dd string, and encode the result back into a decimal.
 */
using System;

namespace Caltafen
{
    class BaseFunctions
    {
        /// <summary>
        /// One delegate type per function, matching its parameter count and return type, so each
        /// static method can be handed to RegisterFunction as a delegate instance.
        /// </summary>
        private delegate decimal fVAL(object numero);
        private delegate string fSTR(object numero);
        private delegate decimal fSQR(object numero);
        private delegate decimal fABS(object numero);
        private delegate decimal fROUND(object num, object Decimales);
        private delegate decimal fRND(object numero1, object numero2);
        private delegate decimal fEXP(object numero, object decimales);
        private delegate decimal fSEN(object numero);
        private delegate decimal fCOS(object numero);
        private delegate decimal fTAN(object numero);
        private delegate decimal fDIV(object numerador, object denominador);
        private delegate decimal fDIVLNG(object numerador, object denominador);
        private delegate decimal fMOD(object numero, object denominador);
        private delegate decimal fLOG(object numero, object bas);
        private delegate decimal fTRUN(object numero);
        private delegate decimal fDEC(object numero);
        private delegate decimal fSTRTONDT(object a,object b);
        private delegate string fNDTTOSTR(object a, object b);
        private delegate decimal fDATETIMEDIFF(object a, object b, object c);
        private delegate decimal fDATETIMEADD(object a, object b, object c);
        private delegate decimal fNOW();
        private delegate decimal fYEAR(object a);
        private delegate decimal fMONTH(object a);
        private delegate decimal fDAY(object a);
        private delegate decimal fIF(object expr1, object expr2, object expr3);
        private delegate string fIFSTR(object expr1, object expr2, object expr3);
        private delegate decimal fOR(object expr1, object expr2);
        private delegate decimal fAND(object expr1, object expr2);
        private delegate decimal fNOT(object expr);

        /// <summary>
        /// Shared by every call. Only SQR, ABS and EXP write it, each overwriting it with a message
        /// plus the exception text when it fails, so it holds the latest of those failures only.
        /// </summary>
        private static string error_description = "";

        /// <summary>
        /// Converts using the current culture. Null gives 0, and so does any value that cannot be
        /// converted, so a failed parse looks the same as a real zero.
        /// </summary>
        private static decimal VAL(object Valor)
        {
            try
            {
                return Convert.ToDecimal(Valor);
            }
            catch (Exception ex)
            {
                return 0;
            }
        }
        /// <summary>
        /// There is no catch here, so a null argument throws NullReferenceException.
        /// </summary>
        private static string STR(object Valor)
        {
            return Valor.ToString();
        }
        /// <summary>
        /// Works through double. A negative input makes Math.Sqrt return NaN, which
        /// Convert.ToDecimal rejects, so SQR(-4) records an error and returns -1.
        /// </summary>
        private static decimal SQR(object num)
        {
            try
            {
                return Convert.ToDecimal(Math.Sqrt(Convert.ToDouble(num)));
            }
            catch (Exception ex)
            {
                error_description = "Error al obtener la raiz cuadrada. " + ex.Message;
                return -1;
            }
        }
        /// <summary>
        /// Stays in decimal. A non-numeric input returns -1, a value no genuine absolute value can
        /// take.
        /// </summary>
        private static decimal ABS(object num)
        {
            try
            {
                return Math.Abs(Convert.ToDecimal(num));
            }
            catch (Exception ex)
            {
                error_description = "Error al obtener el valor abosoluto. " + ex.Message;
                return -1;
            }
        }
        /// <summary>
        /// Decimal.Round with no mode rounds halves to even, so ROUND(2.5, 0) is 2 and ROUND(3.5,
        /// 0) is 4. A Decimales value outside 0 to 28 throws, and the catch returns -1.
        /// </summary>
        private static decimal ROUND(object Valor, object Decimales)
        {
            try
            {
                return Decimal.Round(Convert.ToDecimal(Valor), Convert.ToInt32(Decimales));
            }
            catch (Exception ex)
            {
                return -1;
            }
        }
        /// <summary>
        /// Random.Next excludes the upper limit, so RND(1, 6) yields 1 to 5 and RND(5, 5) yields 5.
        /// A lower limit above the upper one returns -1.
        /// </summary>
        private static decimal RND(object limiteInferior, object limiteSuperior)
        {
            try
            {
                Random r = new Random();
                return Convert.ToDecimal(r.Next(Convert.ToInt32(limiteInferior), Convert.ToInt32(limiteSuperior)));
            }
            catch (Exception ex)
            {
                return -1;
            }
        }
        /// <summary>
        /// Raises num to potencia rather than computing e^x, so EXP(2, 3) is 8. An Infinity or NaN
        /// from Math.Pow fails decimal conversion, records an error and returns -1.
        /// </summary>
        private static decimal EXP(object num, object potencia)
        {
            try
            {
                return Convert.ToDecimal(Math.Pow(Convert.ToDouble(num), Convert.ToDouble(potencia)));
            }
            catch (Exception ex)
            {
                error_description = "Error al obtener el exponencial." + ex.Message;
                return -1;
            }
        }
        /// <summary>
        /// Math.Sin takes radians. Like COS and TAN, it returns -1 on unconvertible input, and that
        /// value is also a genuine sine or cosine result.
        /// </summary>
        private static decimal SEN(object numero)
        {
            try
            {
                return Convert.ToDecimal(Math.Sin(Convert.ToDouble(numero)));
            }
            catch (Exception ex)
            {
                return -1;
            }
        }
        private static decimal COS(object numero)
        {
            try
            {
                return Convert.ToDecimal(Math.Cos(Convert.ToDouble(numero)));
            }
            catch (Exception ex)
            {
                return -1;
            }
        }
        private static decimal TAN(object numero)
        {
            try
            {
                return Convert.ToDecimal(Math.Tan(Convert.ToDouble(numero)));
            }
            catch (Exception ex)
            {
                return -1;
            }
        }
        /// <summary>
        /// Convert.ToInt64 rounds fractional operands to the nearest integer before dividing.
        /// DivRem then truncates toward zero and the remainder is discarded, so DIVLNG(7, 2) is 3
        /// and DIVLNG(-7, 2) is -3. A zero denominator returns -1.
        /// </summary>
        private static decimal DIVLNG(object numerador, object denominador)
        {
            try
            {
                long result = 0;
                return Convert.ToDecimal(Math.DivRem(Convert.ToInt64(numerador), Convert.ToInt64(denominador), out result));
            }
            catch (Exception ex)
            {
                return -1;
            }
        }
        /// <summary>
        /// Exact decimal division. A zero denominator or a non-numeric operand throws, and the
        /// catch turns that into 0.
        /// </summary>
        private static decimal DIV(object numerador, object denominador)
        {
            try
            {
                return Convert.ToDecimal(numerador) / Convert.ToDecimal(denominador);
            }
            catch (Exception ex)
            {
                return 0;
            }
        }
        /// <summary>
        /// The remainder's sign follows the dividend, so MOD(7, 3) is 1 and MOD(-7, 3) is -1.
        /// Operands are rounded to long first, and a zero denominator returns -1.
        /// </summary>
        private static decimal MOD(object numero, object denominador)
        {
            try
            {
                long result = 0;
                Math.DivRem(Convert.ToInt64(numero), Convert.ToInt64(denominador), out result);
                return Convert.ToDecimal(result);
            }
            catch (Exception ex)
            {
                return -1;
            }
        }
        /// <summary>
        /// LOG(8, 2) is 3. A zero input gives -Infinity, and a negative input or a base of 1 gives
        /// NaN; both fail conversion and return -1.
        /// </summary>
        private static decimal LOG(object numero, object nBase)
        {
            try
            {
                return Convert.ToDecimal(Math.Log(Convert.ToDouble(numero), Convert.ToDouble(nBase)));
            }
            catch (Exception ex)
            {
                return -1;
            }
        }
        /// <summary>
        /// Cuts toward zero, so TRUN(-2.7) is -2.
        /// </summary>
        private static decimal TRUN(object numero)
        {
            try
            {
                return Math.Truncate(Convert.ToDecimal(numero));
            }
            catch (Exception ex)
            {
                return -1;
            }
        }
        /// <summary>
        /// Keeps the sign of the fraction, so DEC(-2.7) is -0.7. If the input is unconvertible,
        /// TRUN returns -1, the next conversion throws, and the catch still returns -1.
        /// </summary>
        private static decimal DEC(object numero)
        {
            try
            {
                decimal aux = TRUN(numero);
                return Convert.ToDecimal(numero) - aux;
            }
            catch (Exception ex)
            {
                return -1;
            }
        }
        /// <summary>
        /// Parses fecha with the current culture and removes '-' and '/' from the format, so
        /// yyyy-MM-dd becomes yyyyMMdd. The formatted text is then read as a decimal, so the format
        /// must produce only digits; anything else throws uncaught.
        /// </summary>
        private static decimal STRTONDT(object fecha, object formato)
        {
            DateTime fecha1 = Convert.ToDateTime(fecha);
            string formato1 = formato.ToString().Replace("-", "").Replace("/", "");
            return Convert.ToDecimal(fecha1.ToString(formato1));
        }
        /// <summary>
        /// Dividing by 10000 leaves MMDD as a fraction of at most .1231, so Convert.ToInt32's
        /// round-to-nearest lands on the year. Removing year*10000 and integer-dividing by 100
        /// gives the month, and the last two digits give the day. The rebuilt yyyy/MM/dd string is
        /// parsed, then formatted with the caller's .NET format string. An impossible month or day
        /// throws.
        /// </summary>
        private static string NDTTOSTR(object fecha, object formato)
        {
            decimal fecha1 = Convert.ToDecimal(fecha);
            int year, month, day;
            year = Convert.ToInt32((fecha1 / new decimal(10000)));
            month = Convert.ToInt32((Convert.ToInt32((fecha1 - (year * 10000))) / 100));
            day = Convert.ToInt32(fecha1 -
                ((Convert.ToInt32((fecha1 / new decimal(100))) * 100)));
            return Convert.ToDateTime(year.ToString("0000") + "/" +
                month.ToString("00") + "/" + day.ToString("00")).ToString(formato.ToString());
        }
        /// <summary>
        /// Decodes both values as NDTTOSTR does and subtracts the second from the first, so the
        /// result is negative when NDT1 is earlier. 'd' gives whole days, and 'w' gives TotalDays/7
        /// with a fraction, so 10 days give about 1.43. 'm' ignores days, so the last day of a
        /// month to the first day of the next counts as 1. 'y' subtracts years only, and any other
        /// tipo throws.
        /// </summary>
        private static decimal DATETIMEDIFF(object NDT1, object NDT2, object tipo)
        {
            decimal fecha1 = Convert.ToDecimal(NDT1);
            int year1, month1, day1;
            year1 = Convert.ToInt32((fecha1 / new decimal(10000)));
            month1 = Convert.ToInt32((Convert.ToInt32((fecha1 - (year1 * 10000))) / 100));
            day1 = Convert.ToInt32(fecha1 -
                ((Convert.ToInt32((fecha1 / new decimal(100))) * 100)));
            DateTime fechaTime1 = Convert.ToDateTime(year1.ToString("0000") + "/" +
                month1.ToString("00") + "/" + day1.ToString("00"));
            decimal fecha2 = Convert.ToDecimal(NDT2);
            int year2, month2, day2;
            year2 = Convert.ToInt32((fecha2 / new decimal(10000)));
            month2 = Convert.ToInt32((Convert.ToInt32((fecha2 - (year2 * 10000))) / 100));
            day2 = Convert.ToInt32(fecha2 -
                ((Convert.ToInt32((fecha2 / new decimal(100))) * 100)));
            DateTime fechaTime2 = Convert.ToDateTime(year2.ToString("0000") + "/" +
                month2.ToString("00") + "/" + day2.ToString("00"));
            TimeSpan ts = fechaTime1.Subtract(fechaTime2);
            switch (tipo.ToString())
            {
                case "d":
                    return Convert.ToDecimal(ts.Days);
                case "w":
                    return Convert.ToDecimal((ts.TotalDays / 7));
                case "m":
                    return Convert.ToDecimal((fechaTime1.Month - fechaTime2.Month) + 12 * (fechaTime1.Year - fechaTime2.Year));
                case "y":
                    return Convert.ToDecimal(fechaTime1.Year - fechaTime2.Year);
                default:
                    throw new Exception("Tipo " + tipo.ToString() + " no reconocido para la diferencia de fechas");
            }
        }
        /// <summary>
        /// 'd' and 'w' go through AddDays, and 'w' reuses fecha1 to hold num*7. Months and years
        /// take num rounded to int. AddMonths clamps to the target month's last day, so adding one
        /// month to a 31st can land on a 30th. The output keeps only yyyyMMdd.
        /// </summary>
        private static decimal DATETIMEADD(object NDT, object num, object tipo)
        {
            decimal fecha1 = Convert.ToDecimal(NDT);
            int year1, month1, day1;
            year1 = Convert.ToInt32((fecha1 / new decimal(10000)));
            month1 = Convert.ToInt32((Convert.ToInt32((fecha1 - (year1 * 10000))) / 100));
            day1 = Convert.ToInt32(fecha1 -
                ((Convert.ToInt32((fecha1 / new decimal(100))) * 100)));
            DateTime fechaTime1 = Convert.ToDateTime(year1.ToString("0000") + "/" +
                month1.ToString("00") + "/" + day1.ToString("00"));
            switch (tipo.ToString())
            {
                case "d":
                    fechaTime1 = fechaTime1.AddDays(Convert.ToDouble(num));
                    break;
                case "w":
                    fecha1 = Convert.ToDecimal(num) * 7;
                    fechaTime1 = fechaTime1.AddDays(Convert.ToDouble(fecha1));
                    break;
                case "m":
                    fechaTime1 = fechaTime1.AddMonths(Convert.ToInt32(num));
                    break;
                case "y":
                    fechaTime1 = fechaTime1.AddYears(Convert.ToInt32(num));
                    break;
                default:
                    throw new Exception("Tipo " + tipo.ToString() + " no reconocido para agregar fechas");
            }
            return Convert.ToDecimal(fechaTime1.ToString("yyyyMMdd"));
        }
        /// <summary>
        /// The integer part is decoded as in DATETIMEADD, and the fraction is scaled by 100 step by
        /// step to peel off hour, minute and second. These are joined with 'T' for
        /// Convert.ToDateTime. Here 'm' means minutes, not months as in DATETIMEADD. The result
        /// keeps the yyyyMMdd.HHmmss shape.
        /// </summary>
        private static decimal TIMEADD(object NDT, object num, object tipo)
        {
            decimal fecha1 = Convert.ToDecimal(NDT);
            int year1, month1, day1;
            year1 = Convert.ToInt32((fecha1 / new decimal(10000)));
            month1 = Convert.ToInt32((Convert.ToInt32((fecha1 - (year1 * 10000))) / 100));
            day1 = Convert.ToInt32(fecha1 -
                ((Convert.ToInt32((fecha1 / new decimal(100))) * 100)));
            int hour, minute, second;
            hour = Convert.ToInt32((fecha1 - Convert.ToInt32(fecha1)) * 100);
            minute = Convert.ToInt32(((((fecha1 - Convert.ToInt32(fecha1))) * 100) -
                (Convert.ToInt32(((((fecha1 - Convert.ToInt32(fecha1))) * 100))))) * 100);
            second = Convert.ToInt32(((((fecha1 - Convert.ToInt32(fecha1))) * 100) -
                (Convert.ToInt32(((((fecha1 - Convert.ToInt32(fecha1))) * 100)))) * 100) * 100 - 
                (Convert.ToInt32(((((fecha1 - Convert.ToInt32(fecha1))) * 100) -
                (Convert.ToInt32(((((fecha1 - Convert.ToInt32(fecha1))) * 100))))) * 100)) * 100);
            DateTime fechaTime1 = Convert.ToDateTime(year1.ToString("0000") + "/" +
                month1.ToString("00") + "/" + day1.ToString("00") + "T" +
                hour.ToString("00") + ":" + minute.ToString("00") + ":" + second.ToString("00"));
            switch (tipo.ToString())
            {
                case "H":
                    fechaTime1 = fechaTime1.AddHours(Convert.ToDouble(num));
                    break;
                case "S":
                    fechaTime1 = fechaTime1.AddSeconds(Convert.ToDouble(num));
                    break;
                case "m":
                    fechaTime1 = fechaTime1.AddMinutes(Convert.ToDouble(num));
                    break;
                default:
                    throw new Exception("Tipo " + tipo.ToString() + " no reconocido para agregar tiempo");
            }
            return Convert.ToDecimal(fechaTime1.ToString("yyyyMMdd.HHmmss"));
        }
        /// <summary>
        /// Decoded like TIMEADD. It returns the matching TimeSpan component, not a total, so a gap
        /// of 1 day, 2 hours and 30 minutes gives 2 for 'H' and 30 for 'm'.
        /// </summary>
        private static decimal TIMEDIFF(object NDT1, object NDT2, object tipo)
        {
            decimal fecha1 = Convert.ToDecimal(NDT1);
            int year1, month1, day1;
            year1 = Convert.ToInt32((fecha1 / new decimal(10000)));
            month1 = Convert.ToInt32((Convert.ToInt32((fecha1 - (year1 * 10000))) / 100));
            day1 = Convert.ToInt32(fecha1 -
                ((Convert.ToInt32((fecha1 / new decimal(100))) * 100)));
            int hour1, minute1, second1;
            hour1 = Convert.ToInt32((fecha1 - Convert.ToInt32(fecha1)) * 100);
            minute1 = Convert.ToInt32(((((fecha1 - Convert.ToInt32(fecha1))) * 100) -
                (Convert.ToInt32(((((fecha1 - Convert.ToInt32(fecha1))) * 100))))) * 100);
            second1 = Convert.ToInt32(((((fecha1 - Convert.ToInt32(fecha1))) * 100) -
                (Convert.ToInt32(((((fecha1 - Convert.ToInt32(fecha1))) * 100)))) * 100) * 100 -
                (Convert.ToInt32(((((fecha1 - Convert.ToInt32(fecha1))) * 100) -
                (Convert.ToInt32(((((fecha1 - Convert.ToInt32(fecha1))) * 100))))) * 100)) * 100);
            DateTime fechaTime1 = Convert.ToDateTime(year1.ToString("0000") + "/" +
                month1.ToString("00") + "/" + day1.ToString("00") + "T" +
                hour1.ToString("00") + ":" + minute1.ToString("00") + ":" + second1.ToString("00"));
            decimal fecha2 = Convert.ToDecimal(NDT2);
            int year2, month2, day2;
            year2 = Convert.ToInt32((fecha2 / new decimal(10000)));
            month2 = Convert.ToInt32((Convert.ToInt32((fecha2 - (year2 * 10000))) / 100));
            day2 = Convert.ToInt32(fecha2 -
                ((Convert.ToInt32((fecha2 / new decimal(100))) * 100)));
            int hour2, minute2, second2;
            hour2 = Convert.ToInt32((fecha2 - Convert.ToInt32(fecha2)) * 100);
            minute2 = Convert.ToInt32(((((fecha2 - Convert.ToInt32(fecha2))) * 100) -
                (Convert.ToInt32(((((fecha2 - Convert.ToInt32(fecha2))) * 100))))) * 100);
            second2 = Convert.ToInt32(((((fecha2 - Convert.ToInt32(fecha2))) * 100) -
                (Convert.ToInt32(((((fecha2 - Convert.ToInt32(fecha2))) * 100)))) * 100) * 100 -
                (Convert.ToInt32(((((fecha2 - Convert.ToInt32(fecha2))) * 100) -
                (Convert.ToInt32(((((fecha2 - Convert.ToInt32(fecha2))) * 100))))) * 100)) * 100);
            DateTime fechaTime2 = Convert.ToDateTime(year2.ToString("0000") + "/" +
                month2.ToString("00") + "/" + day2.ToString("00") + "T" +
                hour2.ToString("00") + ":" + minute2.ToString("00") + ":" + second2.ToString("00"));
            TimeSpan ts = fechaTime1 - fechaTime2;
            switch (tipo.ToString())
            {
                case "H":
                    return Convert.ToDecimal(ts.Hours);
                case "S":
                    return Convert.ToDecimal(ts.Seconds);
                case "m":
                    return Convert.ToDecimal(ts.Minutes);
                default:
                    throw new Exception("Tipo " + tipo.ToString() + " no reconocido para diferencia de horas");
            }
        }
        /// <summary>
        /// Encodes local time as yyyyMMdd.HHmmss and parses it with the invariant culture, so the
        /// dot is read as the decimal point.
        /// </summary>
        private static decimal NOW()
        {
            return Convert.ToDecimal(DateTime.Now.ToString("yyyyMMdd.HHmmss"), System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// The MMDD part, and any time fraction, divided by 10000 stays below .5, so rounding
        /// yields the year.
        /// </summary>
        private static decimal YEAR(object NDT)
        {
            return Convert.ToInt32(Convert.ToDecimal(NDT) / new decimal(10000));
        }
        /// <summary>
        /// Removing year*10000 leaves MMDD, and integer division by 100 drops the day.
        /// </summary>
        private static decimal MONTH(object NDT)
        {
            decimal NDTdecimal = Convert.ToDecimal(NDT);
            decimal year = YEAR(NDT);
            return Convert.ToInt32((Convert.ToInt32((NDTdecimal - year * 10000)) / 100));
        }
        /// <summary>
        /// DD/100 is under .32, so rounding NDT/100 keeps yyyyMM, and the difference left over is
        /// the day.
        /// </summary>
        private static decimal DAY(object NDT)
        {
            decimal NDTdecimal = Convert.ToDecimal(NDT);
            return Convert.ToInt32(NDTdecimal - (Convert.ToInt32(NDTdecimal / 100) * 100));
        }
        /// <summary>
        /// A nonzero condition picks expr2 and zero picks expr3. Only the chosen branch is
        /// converted, so a non-numeric value in the other branch does no harm. A failed conversion
        /// returns 0.
        /// </summary>
        private static decimal IF(object expr1, object expr2, object expr3)
        {
            try
            {
                if (Convert.ToDecimal(expr1) == 0) { return Convert.ToDecimal(expr3); }
                else
                {
                    return Convert.ToDecimal(expr2);
                }
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// The condition must still be numeric. An unconvertible condition or a null chosen branch
        /// yields "".
        /// </summary>
        private static string IFSTR(object expr1, object expr2, object expr3)
        {
            try
            {
                if (Convert.ToDecimal(expr1) == 0) { return expr3.ToString(); }
                return expr2.ToString();
            }
            catch (Exception ex)
            {
                return "";
            }
        }
        /// <summary>
        /// Both operands are converted before the test, so a single non-numeric operand makes the
        /// result 0: OR(1, "abc") is 0.
        /// </summary>
        private static decimal OR(object expr1, object expr2)
        {
            try
            {
                bool ex1 = false;
                bool ex2 = false;
                ex1 = Convert.ToDecimal(expr1) != 0;
                ex2 = Convert.ToDecimal(expr2) != 0;
                if (ex1 || ex2) { return 1; }
                return 0;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }
        /// <summary>
        /// Returns 1 only when both operands convert and are nonzero.
        /// </summary>
        private static decimal AND(object expr1, object expr2)
        {
            try
            {
                bool ex1 = false;
                bool ex2 = false;
                ex1 = Convert.ToDecimal(expr1) != 0;
                ex2 = Convert.ToDecimal(expr2) != 0;
                if (ex1 && ex2) { return 1; }
                return 0;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }
        /// <summary>
        /// A non-numeric input also gives 0, the same result as NOT of a nonzero value.
        /// </summary>
        private static decimal NOT(object expr1)
        {
            try
            {
                if (Convert.ToDecimal(expr1) == 0) { return 1; }
                return 0;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Binds the methods below to the names that expressions call. The date functions share the
        /// NDATETIME. prefix, and SEN is the sine.
        /// </summary>
        public static void AddTo(eSolver core)
        {
            //Funciones lógicas
            core.RegisterFunction("IF", new fIF(IF));
            core.RegisterFunction("IFSTR", new fIFSTR(IFSTR));
            core.RegisterFunction("AND", new fAND(AND));
            core.RegisterFunction("OR", new fOR(OR));
            core.RegisterFunction("NOT", new fNOT(NOT));
            //Funciones de conversion
            core.RegisterFunction("STR", new fSTR(STR));
            core.RegisterFunction("VAL", new fVAL(VAL));
            //Funciones Matematicas
            core.RegisterFunction("SQR", new fSQR(SQR));
            core.RegisterFunction("ABS", new fABS(ABS));
            core.RegisterFunction("ROUND", new fROUND(ROUND));
            core.RegisterFunction("RND", new fRND(RND));
            core.RegisterFunction("EXP", new fEXP(EXP));
            core.RegisterFunction("SEN", new fSEN(SEN));
            core.RegisterFunction("COS", new fCOS(COS));
            core.RegisterFunction("TAN", new fTAN(TAN));
            core.RegisterFunction("DIV", new fDIV(DIV));
            core.RegisterFunction("DIVLNG", new fDIVLNG(DIVLNG));
            core.RegisterFunction("MOD", new fMOD(MOD));
            core.RegisterFunction("LOG", new fLOG(LOG));
            core.RegisterFunction("TRUN", new fTRUN(TRUN));
            core.RegisterFunction("DEC", new fDEC(DEC));
            //Funciones de fecha y hora
            core.RegisterFunction("NDATETIME.FROMSTR", new fSTRTONDT(STRTONDT));
            core.RegisterFunction("NDATETIME.TOSTR", new fNDTTOSTR(NDTTOSTR));
            core.RegisterFunction("NDATETIME.DIFF", new fDATETIMEDIFF(DATETIMEDIFF));
            core.RegisterFunction("NDATETIME.ADD", new fDATETIMEADD(DATETIMEADD));
            core.RegisterFunction("NDATETIME.NOW", new fNOW(NOW));
            core.RegisterFunction("NDATETIME.YEAR", new fYEAR(YEAR));
            core.RegisterFunction("NDATETIME.MONTH", new fMONTH(MONTH));
            core.RegisterFunction("NDATETIME.DAY", new fDAY(DAY));
        }
    }
}
