/*
 * Records a property name, its value and an error message, all set once in the constructor.
 */
namespace Agent.Core.Logging
{
    public class RuleViolation
    {
        public RuleViolation(string propertyName, object propertyValue, string errorMessage)
        {
            PropertyName = propertyName;
            PropertyValue = propertyValue;
            ErrorMessage = errorMessage;
        }
        /// <summary>
        /// Private setters mean outside code cannot change these values after construction.
        /// </summary>
        public string PropertyName { get; private set; }
        public object PropertyValue { get; private set; }
        public string ErrorMessage { get; private set; }
    }


}
