namespace Hmi_Bridge
{
    // Helper class to convert an integer to its string representation
    public static class IntFormatter
    {
        // Returns the string representation of the provided integer value
        public static string ToText(int Value)
        {
            // Uses the current culture, which affects negative signs on some cultures.
            return Value.ToString();
        }
    }



}
