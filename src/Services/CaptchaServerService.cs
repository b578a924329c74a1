/*
 * Hosts a local web server that serves the files of the Assets folder beside the application, so
 * the captcha page can be loaded from a loopback address. StartAsync builds and starts a generic
 * host with Kestrel, and StopAsync stops and disposes it. The _host field is the shared state that
 * shows whether a server exists. GetCaptchaUrl gives the page address on the same fixed port.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Talrovik.Helpers;

namespace Talrovik.Services
{
    /// <summary>
    /// 验证码服务器服务（承载 HTML 验证码页面）
    /// </summary>
    public class CaptchaServerService : ICaptchaServerService
    {
        private const int ServerPort = 11516;
        /// <summary>
        /// Null when no server exists. It is set once Build succeeds, and cleared again after a
        /// failed start or a completed stop, so IsRunning follows it.
        /// </summary>
        private IHost? _host;

        public bool IsRunning => _host != null;

        /// <summary>
        /// 启动验证码服务器
        /// </summary>
        public async Task StartAsync()
        {
            // A second call while a host exists returns at once instead of binding the port twice.
            if (IsRunning)
            {
                return;
            }

            try
            {
                // 获取 Assets 目录路径
                string assetsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
                // A missing folder fails before any host is built; the exception reaches the catch
                // below and is rethrown to the caller.
                if (!Directory.Exists(assetsPath))
                {
                    throw new DirectoryNotFoundException($"Assets directory not found: {assetsPath}");
                }

                // 创建并配置 Web 服务器
                var builder = Host.CreateDefaultBuilder()
                    .ConfigureWebHostDefaults(webBuilder =>
                    {
                        // With an empty RequestPath the Assets folder maps onto the site root, so
                        // Assets/ali_captcha.html is served at /ali_captcha.html; files with
                        // unknown extensions are still served, typed as text/html.
                        webBuilder
                            .UseKestrel(options =>
                            {
                                // Binds only the loopback interface, so other machines cannot
                                // reach the page.
                                options.ListenLocalhost(ServerPort);
                            })
                            .Configure(app =>
                            {
                                // 使用静态文件服务
                                app.UseStaticFiles(new StaticFileOptions
                                {
                                    FileProvider = new PhysicalFileProvider(assetsPath),
                                    RequestPath = "",
                                    ServeUnknownFileTypes = true,
                                    DefaultContentType = "text/html"
                                });

                                // 首页重定向到验证码页面
                                app.Run(async (context) =>
                                {
                                    // Runs only for requests the static file middleware did not
                                    // serve. The bare root redirects to the captcha page, and
                                    // every other unmatched path gets a plain 404.
                                    if (context.Request.Path == "/" || context.Request.Path == "")
                                    {
                                        context.Response.Redirect("/ali_captcha.html");
                                    }
                                    else
                                    {
                                        context.Response.StatusCode = 404;
                                        await context.Response.WriteAsync("404 Not Found");
                                    }
                                });
                            })
                            .SuppressStatusMessages(true); // 禁用启动消息
                    });

                _host = builder.Build();
                await _host.StartAsync();
            }
            catch (Exception)
            {
                // Clears a host that was built but failed to start, so IsRunning stays false and a
                // later StartAsync can try again; the original exception is then rethrown.
                _host = null;
                throw;
            }
        }

        /// <summary>
        /// 停止验证码服务器
        /// </summary>
        public async Task StopAsync()
        {
            if (_host != null)
            {
                try
                {
                    await _host.StopAsync();
                    _host.Dispose();
                    _host = null;
                }
                catch (Exception)
                {
                    // 忽略停止时的错误
                }
            }
        }

        /// <summary>
        /// 获取验证码页面URL
        /// </summary>
        public string GetCaptchaUrl()
        {
            // Built from the same constant port and page name as the redirect, whether or not the
            // server is running.
            return $"http://localhost:{ServerPort}/ali_captcha.html";
        }
    }
}
