/*
 * Calls UserService.TryLoginAsync directly without starting the phone: a good login returns an
 * empty string and fills GlobalResources with the customer and their children's accounts, while a
 * wrong password throws HttpCodeException with status Unauthorized.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BrineNo.Exceptions;
using BrineNo.Resources;
using BrineNo.RestService;
using Xunit;

namespace BrineNo.Tests
{
    [Collection("App")]
    public class UserServiceTests
    {
        [Fact]
        public async Task LoggingInReturnsTheCustomerWithTheirChildrenAndAWrongPasswordIsUnauthorised()
        {
            using (new Session(start: false))
            {
                Assert.Equal(string.Empty, await UserService.TryLoginAsync(Session.Parent, Session.Password));
                var customer = GlobalResources.Instance.CustomerLoginData;
                Assert.Equal("Pat", customer.FirstName);
                // Only first names are compared, taken as the text before the first space of each
                // formatted name.
                Assert.Equal(new[] { "Amy", "Ben", "Chloe" }, customer.JoinedAccountData.Select(a => a.FormattedName.Split(' ')[0]).ToArray());

                var e = await Assert.ThrowsAsync<HttpCodeException>(() => UserService.TryLoginAsync(Session.Parent, "wrong"));
                Assert.Equal(HttpStatusCode.Unauthorized, e.StatusCode);
            }
        }
    }
}
