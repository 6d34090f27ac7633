/*
 * Maps true to 1 and false to 0, returned either as the BooleanInt enum or as a plain int.
 */
namespace CyneZo
{
    public class SQLBoolean
    {
        public enum BooleanInt
        {
            False = 0,
            True = 1
        }
        public static BooleanInt Convert(bool val)
        {
            if (val)
            {
                return BooleanInt.True;
            }
            return BooleanInt.False;
        }
        public static int ConvertToInt(bool val)
        {
            if (val)
            {
                return 1;
            }
            return 0;
        }
    }
}
