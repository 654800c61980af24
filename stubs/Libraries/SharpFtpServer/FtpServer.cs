// Stand-in for the outside library SharpFtpServer (local FTP server), built on FubarDev.FtpServer; not the real product.
using System;
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;

namespace SharpFtpServer
{
    public interface ILogFileRouter
    {
        void Error(object entry);
        void Info(object entry);
    }

    /// <summary>An FTP server on 127.0.0.1; all its users share one root folder (the last one given).</summary>
    public interface IFtpServer
    {
        void AddFtpUser(string user, string password, string rootPath);
        void AddAnonymousFtpUser(string rootPath);
        /// <summary>Listens on <paramref name="port"/> (0: any free one); returns the bound port.</summary>
        int Start(int port);
        void Stop();
    }

    public static class FtpServerFactory
    {
        public static IFtpServer CreateFtpServer(ILogFileRouter logFileRouter) => new FubarFtpServer(logFileRouter);
    }

    internal sealed class FubarFtpServer(ILogFileRouter log) : IFtpServer, IMembershipProvider
    {
        private readonly ConcurrentDictionary<string, string> passwords = new ConcurrentDictionary<string, string>();
        private bool anonymous;
        private string root;
        private ServiceProvider services;

        public void AddFtpUser(string user, string password, string rootPath) => (passwords[user], root) = (password, rootPath);

        public void AddAnonymousFtpUser(string rootPath) => (anonymous, root) = (true, rootPath);

        public int Start(int port)
        {
            var collection = new ServiceCollection();
            collection.Configure<FtpServerOptions>(o => { o.ServerAddress = "127.0.0.1"; o.Port = port; });
            collection.Configure<DotNetFileSystemOptions>(o => o.RootPath = root);
            collection.AddFtpServer(b => b.UseDotNetFileSystem());
            collection.AddSingleton<IMembershipProvider>(this);
            services = collection.BuildServiceProvider();
            services.GetRequiredService<IFtpServerHost>().StartAsync(CancellationToken.None).GetAwaiter().GetResult();
            int boundPort = services.GetRequiredService<FubarDev.FtpServer.IFtpServer>().Port;
            log.Info($"FTP server listening on 127.0.0.1:{boundPort}");
            return boundPort;
        }

        public void Stop()
        {
            if (services != null)
            {
                services.GetRequiredService<IFtpServerHost>().StopAsync(CancellationToken.None).GetAwaiter().GetResult();
                services.Dispose();
                services = null;
                log.Info("FTP server stopped");
            }
        }

        public Task<MemberValidationResult> ValidateUserAsync(string username, string password)
        {
            if (anonymous && string.Equals(username, "anonymous", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(new MemberValidationResult(MemberValidationStatus.Anonymous, AnonymousMembershipProvider.CreateAnonymousPrincipal(password)));
            }
            if (passwords.TryGetValue(username, out var expected) && expected == password)
            {
                var identity = new ClaimsIdentity(new[] { new Claim(ClaimsIdentity.DefaultNameClaimType, username) }, "password");
                return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, new ClaimsPrincipal(identity)));
            }
            log.Error($"FTP login refused for user {username}");
            return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
        }
    }
}
