/*
 * An MVC ObjectResult whose status code starts at 200.
 */
namespace api.Results
{
    public class ObjectResult : Microsoft.AspNetCore.Mvc.ObjectResult
    {
        public ObjectResult(object value) : base(value)
        {
            StatusCode = 200;
        }
    }
}
