using System;
using System.Threading;
using DraroTia;
using loginManagerCore;

namespace Example
{
    /// <summary>
    /// Runs one LoginManagerClient job per subcommand and prints what comes back.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: login USER PASSWORD | dialog | user | token | url TARGET | logout | urls | tenants | cookie | ticket SPACEURL | hbm SERVER CLIENTID");
                return 2;
            }
            LoginManagerClient client = new LoginManagerClient(() => Console.WriteLine("event: login"), () => Console.WriteLine("event: logout"));
            try
            {
                switch (args[0])
                {
                    case "login":
                        Print("user", client.login(args[1], args[2]));
                        break;
                    case "dialog":
                        LoginResponse response = null;
                        Thread thread = new Thread(() => response = client.login());
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.Start();
                        thread.Join();
                        Print("user", response);
                        break;
                    case "user":
                        Print("user", client.getLoggedInUser());
                        break;
                    case "token":
                        Console.WriteLine("token: " + client.getAccessToken());
                        break;
                    case "url":
                        Console.WriteLine("url: " + client.formatAccessURL(args[1]));
                        break;
                    case "logout":
                        client.Logout();
                        Console.WriteLine("logged out");
                        break;
                    case "urls":
                        Console.WriteLine("platform: " + client.getPlatformURL());
                        Console.WriteLine("registry: " + client.getRegistryURL());
                        Console.WriteLine("passport: " + client.getPassportURL());
                        Console.WriteLine("myApps: " + client.getmyAppsURL());
                        Console.WriteLine("swym: " + client.get3DSwymURL());
                        Console.WriteLine("space: " + client.getSpaceURL());
                        break;
                    case "tenants":
                        Console.WriteLine("tenant: " + client.getTenantId());
                        Console.WriteLine("name: " + client.getTenantName());
                        Console.WriteLine("tenants: " + client.getTenantIds());
                        break;
                    case "cookie":
                        Console.WriteLine("cookie: " + client.GetCookie());
                        Console.WriteLine("CAS cookie: " + client.getCASCookie());
                        break;
                    case "ticket":
                        Console.WriteLine("ticket: " + client.getLoginTicket(args[1]));
                        break;
                    case "hbm":
                        LoginManagerClient.HomeByMeLoginBrowser(args[1], args[2]);
                        string token = LoginManagerClient.getHBMAccessToken();
                        Console.WriteLine("token: " + token);
                        Console.WriteLine("expired: " + LoginManagerClient.isByMePlatformTokenExpired(token));
                        client.stopHBMListener();
                        break;
                    default:
                        Console.Error.WriteLine("unknown command: " + args[0]);
                        return 2;
                }
            }
            catch (LoginManagerException ex)
            {
                Console.WriteLine("error: " + ex.statusCode);
                return 1;
            }
            return 0;
        }

        static void Print(string label, LoginResponse response)
        {
            Console.WriteLine(label + ": " + (response == null ? "(none)" : response.userName + " " + response.accessToken));
        }
    }
}
