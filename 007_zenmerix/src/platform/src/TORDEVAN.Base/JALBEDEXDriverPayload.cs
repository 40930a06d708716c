/*
 * Payload carrying enable, input_expression and attribute, all as strings.
 */
namespace TORDEVAN;

public class JALBEDEXDriverPayload
{
    public string enable { get; set; }

    public string input_expression { get; set; }

    public string attribute { get; set; }
}
