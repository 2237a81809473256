using System.IO;
using System.Windows;
using System.Windows.Input;
using UninstallSelmeNix_WPF;
using System.Diagnostics;
using UninstallSelmeNix_WPF.Utils;
using SelmeNix.Utils;

namespace UninstallSelmeNix_WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 1 = sign-in and removal step, 2 = completion step. Only LoadStep interprets it.
        /// </summary>
        private int _currentStep = 1;

        public MainWindow()
        {
            InitializeComponent();
            // Makes relative paths resolve against the program folder rather than the launch
            // folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            LoadStep(_currentStep);
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeRestoreButton_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
            else
            {
                WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// The program cannot delete its own running folder. A detached batch file waits 2 seconds
        /// for this process to exit, then removes the folder, including the batch file itself.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            string currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string batchFilePath = Path.Combine(currentDirectory, "uninstall.bat");

            // The path is quoted so folders containing spaces still work with rmdir.
            string batchFileContent = $@"
@echo off
timeout /t 2 >nul
rmdir /s /q ""{currentDirectory}""
";

            // Create the batch file
            File.WriteAllText(batchFilePath, batchFileContent);

            // Start the batch file and close the application
            Process.Start(new ProcessStartInfo
            {
                FileName = batchFilePath,
                // Not the program folder, which the constructor made current: a folder in use as a
                // working directory can't be removed.
                WorkingDirectory = Path.GetTempPath(),
                CreateNoWindow = true,
                UseShellExecute = false,
            });

            // Shutdown must follow the launch promptly, because the batch file only waits 2
            // seconds.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Replaces the hosted control and wires its events. Unknown step numbers leave the current
        /// content unchanged.
        /// </summary>
        private void LoadStep(int step)
        {
            switch (step)
            {
                case 1:
                    Step1 step1 = new Step1();
                    StepContent.Content = step1;
                    step1.CancelButton.Click += CancelButton_Click;
                    step1.UninstallFinished += FinishUninstalling;
                    break;
                case 2:
                    Step2 step2 = new Step2();
                    StepContent.Content = step2;
                    step2.CloseButton.Click += CloseButton_Click;
                    break;
            }
        }

        private void FinishUninstalling()
        {
            _currentStep = 2;
            LoadStep(_currentStep);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
