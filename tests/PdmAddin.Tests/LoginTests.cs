/*
 * Logs in through the project's ApiClient against the shared server fixture as admin, a regular
 * user, a guest, with a wrong password, and as the demo account. It checks the admin flag, user
 * ids, per-project rights and the HTTP status carried by ApiException.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PdmAddin.Api;
using Xunit;

namespace PdmAddin.Tests
{
    /// <summary>Вход в PDM через ApiClient проекта: пароль, права пользователя, демо-доступ.</summary>
    [Collection(PdmServerFixture.Collection)]
    public class LoginTests
    {
        private readonly PdmServerFixture _server;
        /// <summary>
        /// A per-instance tag keeps the project name that the non-admin tries to create unique
        /// between runs.
        /// </summary>
        private readonly string _tag = Guid.NewGuid().ToString("N").Substring(0, 6);

        public LoginTests(PdmServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Returns the thrown ApiException so the caller can check its StatusCode.
        /// </summary>
        private static Task<ApiException> Fails(Func<Task> call) => Assert.ThrowsAsync<ApiException>(call);

        [Fact]
        public async Task Login_ApiClient_ChecksPasswordAndRights()
        {
            var admin = _server.Login("admin", "admin123");
            Assert.True(admin.CurrentIsAdmin);
            Assert.NotNull(admin.CurrentUserId);
            var project = (await admin.GetProjectsAsync()).Single(p => p.Name == "Демо-проект");

            var ivanov = _server.Login("ivanov", "ivanov123");
            Assert.False(ivanov.CurrentIsAdmin);
            Assert.NotEqual(admin.CurrentUserId, ivanov.CurrentUserId);
            Assert.True(ivanov.Can(project.Id, "file.edit"));
            // A regular user may edit files in the demo project yet is refused project creation
            // with 403.
            Assert.Equal(403, (await Fails(() => ivanov.CreateProjectAsync("Чужой " + _tag))).StatusCode);
            var guest = _server.Login("guest", "guest123");
            Assert.False(guest.Can(project.Id, "file.edit"));

            // This client never logged in: a wrong password gives 401 and leaves it
            // unauthenticated, and a later call is also 401.
            var wrong = new ApiClient(_server.BaseUrl);
            Assert.Equal(401, (await Fails(() => wrong.LoginAsync("ivanov", "не тот"))).StatusCode);
            Assert.False(wrong.IsAuthenticated);
            Assert.Equal(401, (await Fails(() => wrong.GetProjectsAsync())).StatusCode);

            // Демо-доступ привязывается к первому компьютеру — этому.
            var demo = _server.Login("demo", "demo123");
            Assert.Contains(await demo.GetProjectsAsync(), p => p.Id == project.Id);
        }
    }
}
