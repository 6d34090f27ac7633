// Stand-in for Google's Google.Apis.Auth.Mvc package, which is not served here. The program imports its
// namespace (GSuiteClient) but calls none of its members: its own copy of FlowMetadata
// (Google2.Apis.Auth.OAuth2.Mvc) and its own web app and callback classes stand in for the package's.
// A namespace exists for the compiler only through a type in it, so this type holds it and nothing else.
namespace Google.Apis.Auth.OAuth2.Mvc
{
    internal static class AuthMvcNamespace
    {
    }
}
