using DotNetEnv;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using UninstallSelmeNix_WPF.Models;
using SelmeNix.Models;
using UninstallSelmeNix_WPF.Utils;
using SelmeNix.Utils;

namespace UninstallSelmeNix_WPF;
public partial class Step1 : UserControl
{
    private HttpClient client = new HttpClient();
    private string appName;
    private string baseUrl;

    public event System.Action UninstallFinished;
    
    private string licenseFilePath = "";
    private string installPath = "";
    public Step1()
    {
        // Loads the .env values before Step1_Loaded reads APP_API_URL and APP_NAME.
        Env.Load();
        InitializeComponent();
    }

    private void Step1_Loaded(object sender, RoutedEventArgs e)
    {
        // If APP_API_URL is missing, the null-forgiving operator hides it and the Uri constructor
        // throws.
        baseUrl = Env.GetString("APP_API_URL")!;
        client.BaseAddress = new Uri(baseUrl);
        appName = Env.GetString("APP_NAME")!;
        // Expects appName to be a folder name directly under Program Files.
        installPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\" + appName;
        licenseFilePath = Path.Combine(installPath, "license.json");
    }
    
    private void ShowNotification(string message) {
        NotificationBox.Show(Application.Current.MainWindow, message);
    }

    private async void NextButton_Click(object sender, RoutedEventArgs e)
    {
        // Matches by process name without ".exe". A running product blocks uninstall before any
        // change is made.
        Process[] processes = Process.GetProcessesByName(appName);
        if(processes.Any())
        {
            ShowNotification(appName + " is running, please close it before uninstalling");
            return;
        }

        string userName = txtUserName.Text;
        string password = txtPassword.Password;

        try
        {
            // The PAC URL is cleared before sign-in, so it stays cleared even if the login later
            // fails.
            ProxySettings.SetProxyPac(false, "http://localhost:9000/proxy.pac");
            // Thread.Sleep blocks the UI thread for 2 seconds.
            Thread.Sleep(2000);
            txtProgress.Text = "Getting token..." + Environment.NewLine;
            // Basic auth is "user:password" in Base64, of its UTF-8 bytes.
            var byteArray = Encoding.UTF8.GetBytes($"{userName}:{password}");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));

            // The login request has no body; the credentials travel only in the header.
            var content = new StringContent(string.Empty);

            var response = await client.PostAsync("login", content);

            string result = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                txtProgress.Text += "* Login failed";
                ShowNotification("Username or password is incorrect.");
                return;
            }

            // If the body is JSON null, obj is null and the next line throws a
            // NullReferenceException, which the catch below reports.
            PostLoginDto? obj = JsonConvert.DeserializeObject<PostLoginDto>(result);
            string? access_token = obj!.access_token;
            string? companyName = obj.company_name;

            if (string.IsNullOrWhiteSpace(access_token))
            {
                txtProgress.Text += "* Failed to retrieve token. Try again later." + Environment.NewLine;
                ShowNotification("Failed to retrieve token.");
                return;
            }

            txtProgress.Text += "Fetching company information..." + Environment.NewLine;
            // From here on the bearer token replaces the Basic header on every request from this
            // client.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", access_token);
            var responseGetCompany = await client.GetAsync($"get-company?company_name={Uri.EscapeDataString(companyName ?? "")}");

            
            string resultCompany = await responseGetCompany.Content.ReadAsStringAsync();
            if (!responseGetCompany.IsSuccessStatusCode)
            {
                txtProgress.Text += "* Failed to fetch company information: " + resultCompany + Environment.NewLine;
                ShowNotification("Failed to fetch company information.");
                return;
            }

            CompanyDto? objCompany = JsonConvert.DeserializeObject<CompanyDto>(resultCompany);
            if(objCompany == null || string.IsNullOrWhiteSpace(objCompany.company_name))
            {
                txtProgress.Text += "* Failed to fetch company information: " + resultCompany + Environment.NewLine;
                ShowNotification("Failed to fetch company information.");
                return;
            }
            string company_name = objCompany.company_name;
            txtProgress.Text += "Company name: " + company_name + Environment.NewLine;

            txtProgress.Text += "Removing registry key..." + Environment.NewLine;
            // A key already gone is passed over. One that cannot be written under HKLM throws, the
            // catch below reports it, and the finished event is then not raised.
            string appSubKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + appName;
            Registry.LocalMachine.DeleteSubKey(appSubKeyName, false);

            DeleteStartupTask(installPath, appName);
            // Raised only after the key and the task are both removed. MainWindow then moves to
            // step 2.
            UninstallFinished?.Invoke();
        }
        catch (Exception ex)
        {
            ShowNotification("Unknown error! Please try again later." + ex.ToString());
        }
    }

    /// <summary>
    /// installPath is not used. The task is looked up by name across all folders, but deleted only
    /// from the root folder.
    /// </summary>
    public static void DeleteStartupTask(string installPath, string appName)
    {
        using (TaskService ts = new TaskService())
        {
            Microsoft.Win32.TaskScheduler.Task task = ts.FindTask(appName, true);
            if (task != null)
            {
                ts.RootFolder.DeleteTask(appName, true);
            }
        }
    }
}
