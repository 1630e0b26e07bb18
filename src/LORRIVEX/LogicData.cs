/*
 * Payload attached to a logic object's collision box, pointing at the manager that handles its
 * use.
 */
namespace LORRIVEX
{
    public class LogicData
    {
        public LogicManagerBase manager;
    }
}
