using MqUtilsNET;

namespace MqUtilsNET
{
    /// <summary>
    /// The kinds of error an operation reports to its caller.
    /// </summary>
    public enum ErrorId
    {
        Undefined = 0,
        GeneralException = 1,
        UserInputError = 2,
        ExecuteCensusRequestFailure = 3,
        MultipleMatchesFound = 4,
        InvalidRequest = 5
    }
}

namespace Entities.Common
{
    /// <summary>
    /// One error of an operation's result: its kind, its message and the key (and the key's name)
    /// that it is about.
    /// </summary>
    public class ErrorCode
    {
        public ErrorId ErrorId { get; set; }
        public string ErrorMessage { get; set; }
        public string Key { get; set; }
        public string KeyName { get; set; }
    }
}
