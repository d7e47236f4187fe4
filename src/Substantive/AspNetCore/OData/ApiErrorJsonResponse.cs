namespace Substantive.AspNetCore.OData;

/// <summary>
/// The JSON body of an API error response, documented as the default response type of the
/// ODATA controller actions.
/// </summary>
/// <typeparam name="T">The type of the error details</typeparam>
public class ApiErrorJsonResponse<T>
{
}
