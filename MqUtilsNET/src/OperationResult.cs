using System.Collections.Generic;
using Entities.Common;

namespace MqUtilsNET
{
    /// <summary>
    /// The answer of an operation to its caller: whether it worked, its data and the errors that stopped
    /// it. Its text (ToString) is its JSON, which is what a web API action returning it writes.
    /// </summary>
    public class OperationResult<T>
    {
        public bool Result { get; set; }
        public T Data { get; set; }
        public IEnumerable<ErrorCode> ErrorCodes { get; set; }

        public override string ToString()
        {
            return VNString.JSON_Serialize(this);
        }
    }
}
