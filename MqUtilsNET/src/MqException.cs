using System;
using System.Collections.Generic;
using System.Linq;
using Entities.Common;

namespace MqUtilsNET
{
    /// <summary>
    /// An error of the program. Wrap gives an exception that the event log writes with the place it
    /// was caught as well as the original error.
    /// </summary>
    public class MqException : Exception
    {
        public MqException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// The exception as an error of the program, to report it to a caller.
        /// </summary>
        public MqException(Exception innerException) : base(innerException?.Message, innerException)
        {
        }

        /// <summary>
        /// The error as an operation reports it: a general exception with its message.
        /// </summary>
        public ErrorCode GetErrorCode()
        {
            return new ErrorCode { ErrorId = ErrorId.GeneralException, ErrorMessage = Message };
        }

        public static List<ErrorCode> CreateErrorCodes(ErrorId errorId, string message)
        {
            return CreateErrorCodes(errorId, new[] { message });
        }

        /// <summary>
        /// One error of that kind for each message.
        /// </summary>
        public static List<ErrorCode> CreateErrorCodes(ErrorId errorId, IEnumerable<string> messages)
        {
            return messages.Select(m => new ErrorCode { ErrorId = errorId, ErrorMessage = m }).ToList();
        }

        /// <summary>
        /// The exception with the method that caught it; an MqException is returned as it is.
        /// </summary>
        public static Exception Wrap(Exception ex)
        {
            if (ex == null || ex is MqException)
            {
                return ex;
            }
            System.Diagnostics.StackFrame caller = new System.Diagnostics.StackFrame(1);
            System.Reflection.MethodBase method = caller.GetMethod();
            return new MqException("Caught in " + (method == null ? "?" : method.DeclaringType?.Name + "." + method.Name) + ": " + ex.Message, ex);
        }

        /// <summary>
        /// Looks for words in the text of an exception.
        /// </summary>
        public static class ExceptionSearch
        {
            /// <summary>
            /// Whether the message of the exception or of any exception inside it (an aggregate's
            /// exceptions included) holds the token.
            /// </summary>
            public static bool ContainsToken(Exception e, string token, StringComparison comparison)
            {
                if (e == null || string.IsNullOrEmpty(token))
                {
                    return false;
                }
                if ((e.Message ?? "").IndexOf(token, comparison) >= 0)
                {
                    return true;
                }
                if (e is AggregateException aggregate)
                {
                    foreach (Exception inner in aggregate.InnerExceptions)
                    {
                        if (ContainsToken(inner, token, comparison))
                        {
                            return true;
                        }
                    }
                    return false;
                }
                return ContainsToken(e.InnerException, token, comparison);
            }
        }

        public override string ToString()
        {
            return InnerException == null ? base.ToString() : Message + Environment.NewLine + InnerException;
        }
    }
}
