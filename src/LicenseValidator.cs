using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.Code;

namespace NinjaTrader.Gui.NinjaScript.EvtaZo
{
    /// <summary>
    /// Simple, stable license validation without heavy WPF dependencies
    /// Shows a code-built WPF dialog for input
    /// </summary>
    public static class LicenseValidator
    {
        private static readonly string ServerUrl = "https://license-server.example";
        
        private static readonly string ProductId = "ME_Dashboard";
        private static readonly string KeyFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EvtaZoDashboard", "license_me.key");
        
        private static bool _isValidated = false;
        
        public static bool IsValidated => _isValidated;
        
        public static string LoadSavedKey()
        {
            try
            {
                if (File.Exists(KeyFilePath))
                    return File.ReadAllText(KeyFilePath).Trim();
            }
            catch { }
            return "";
        }
        
        public static void SaveKey(string key)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(KeyFilePath));
                File.WriteAllText(KeyFilePath, key);
            }
            catch { }
        }
        
        public static string GetMachineId()
        {
            return Environment.MachineName + "_" + Environment.UserName;
        }
        
        public static bool Validate(string licenseKey, out string message)
        {
            message = "";
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    string json = "{\"license_key\":\"" + licenseKey + 
                                  "\",\"machine_id\":\"" + GetMachineId() + 
                                  "\",\"product_id\":\"" + ProductId + "\"}";
                    string response = client.UploadString(ServerUrl + "/api/validate", json);
                    
                    if (response.Contains("\"approved\""))
                    {
                        _isValidated = true;
                        SaveKey(licenseKey);
                        message = "License validated successfully!";
                        return true;
                    }
                    else
                    {
                        int reasonStart = response.IndexOf("\"reason\":\"");
                        if (reasonStart >= 0)
                        {
                            reasonStart += 10;
                            int reasonEnd = response.IndexOf("\"", reasonStart);
                            message = response.Substring(reasonStart, reasonEnd - reasonStart);
                        }
                        else
                        {
                            message = "License validation failed.";
                        }
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                message = "Could not connect to license server: " + ex.Message;
                return false;
            }
        }
        
        // Show license dialog using standard WPF (no XAML fancy features)
        public static bool ShowLicenseDialog()
        {
            string key = LoadSavedKey();
            string errMsg;
            if (!string.IsNullOrEmpty(key) && Validate(key, out errMsg))
                return true;
            
            // Simple input dialog in code (avoid external XAML file to prevent compilation issues)
            for (int attempts = 0; attempts < 3; attempts++)
            {
                string inputKey = ShowInputDialog("EVTAZO Dashboard - License", "Enter your license key:", key);
                if (string.IsNullOrEmpty(inputKey))
                    return false;
                
                if (Validate(inputKey.Trim(), out errMsg))
                {
                    System.Windows.MessageBox.Show("License activated!", "EVTAZO Dashboard", MessageBoxButton.OK, MessageBoxImage.Information);
                    return true;
                }
                
                var retry = System.Windows.MessageBox.Show(errMsg + "\n\nTry again?", "License Error", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (retry == MessageBoxResult.No) return false;
            }
            return false;
        }
        
        // Simple input box using code-only WPF
        private static string ShowInputDialog(string title, string prompt, string defaultValue)
        {
            var dialog = new Window
            {
                Title = title,
                Width = 420, Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize
            };
            
            var panel = new StackPanel { Margin = new Thickness(15) };
            var lblPrompt = new Label { Content = prompt, FontSize = 13 };
            var txtKey = new TextBox 
            { 
                Text = defaultValue, 
                FontSize = 14, 
                FontFamily = new FontFamily("Consolas"),
                Margin = new Thickness(0, 5, 0, 10),
                Padding = new Thickness(5)
            };
            
            var buttonPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var btnOk = new System.Windows.Controls.Button { Content = "Activate", Width = 90, Height = 30, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
            var btnCancel = new System.Windows.Controls.Button { Content = "Cancel", Width = 90, Height = 30, IsCancel = true };
            
            string result = null;
            btnOk.Click += (s, e) => { result = txtKey.Text; dialog.Close(); };
            btnCancel.Click += (s, e) => { dialog.Close(); };
            
            buttonPanel.Children.Add(btnOk);
            buttonPanel.Children.Add(btnCancel);
            panel.Children.Add(lblPrompt);
            panel.Children.Add(txtKey);
            panel.Children.Add(buttonPanel);
            dialog.Content = panel;
            
            dialog.ShowDialog();
            return result;
        }
    }
}
