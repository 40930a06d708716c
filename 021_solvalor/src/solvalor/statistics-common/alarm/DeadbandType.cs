// Deadband kinds of an alarm condition (csv deadbandType: "" fixed value, "%" percentage, "s" time in seconds).
namespace solvalor
{
    public enum DeadbandType { None, FixedVal, Percentage, Time }
}
