// Part of the stand-in for Google's Admin Directory v1 and Drive v3 clients, which are not served here.
// The served Google.Apis library builds a request's URL from the properties marked [RequestParameter],
// and accepts only the parameters that the request has declared in its RequestParameters: this declares
// each marked property there, a path parameter as required.
using System.Reflection;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Util;

namespace Google.Apis.StandIn
{
    internal static class RequestParameters
    {
        internal static void DeclareMarkedProperties(IClientServiceRequest request)
        {
            foreach (PropertyInfo property in request.GetType().GetProperties())
            {
                RequestParameterAttribute marked = Utilities.GetCustomAttribute<RequestParameterAttribute>(property);
                if (marked != null)
                {
                    bool inPath = marked.Type == RequestParameterType.Path;
                    request.RequestParameters[marked.Name] = new Parameter
                    {
                        Name = marked.Name,
                        IsRequired = inPath,
                        ParameterType = inPath ? "path" : "query"
                    };
                }
            }
        }
    }
}
