/*
 * Hosts the script editor. CodeBox holds the generated script, Ctrl+Q runs it in an embedded
 * Python interpreter through Python.NET, and stdout or stderr is shown in CodeResBox. Construction
 * points the engine at a default install folder, which is also shown in PathBox, and the button
 * applies whatever PathBox holds. The engine is initialized and shut down around every run.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Python.Runtime;


namespace FiddlerPython
{
    /// <summary>
    /// UserControl1.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class UserControl1 : UserControl
    {
        public UserControl1()
        {
            InitializeComponent();

            String path = getPythonPath();

            addPythonPath(path);
        }
        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // A valid folder is appended to the existing PythonPath, so folders added earlier
            // remain searchable.
            if (!addPythonPath(PathBox.Text))
            {
                MessageBox.Show("Invalid Path");
            }
        }
        
        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            // Ctrl+Q runs the script, other Ctrl combinations are ignored, and Tab is handled only
            // without Ctrl.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (e.Key == Key.Q)
                {
                    execPython();
                }
            }
            else if (e.Key == Key.Tab)
            {
                // Marking the key handled keeps focus in the box. The selection is replaced by
                // four spaces with the caret after them, so a caret at 10 with 3 chars selected
                // keeps text 0-9, resumes at 13, and ends with the caret at 14.
                e.Handled = true;
                int prevPos = CodeBox.SelectionStart;
                int selLen = CodeBox.SelectionLength;
                CodeBox.Text = CodeBox.Text.Substring(0, prevPos) +
                               "    " + CodeBox.Text.Substring(prevPos + selLen);
                CodeBox.SelectionStart = prevPos + 4;
                CodeBox.SelectionLength = 0;
            }
        }
        private void execPython()
        {
            PythonEngine.Initialize();
            try
            {
                using (Py.GIL())
                {
                    dynamic sys = Py.Import("sys");

                    string python_io = @"import sys
from io import StringIO
sys.stdout = mystdout = StringIO()
sys.stdout.flush()
sys.stderr = mystderr = StringIO()
sys.stderr.flush()
";

                    // Replaces the output streams with StringIO buffers so the script's prints and
                    // tracebacks can be read back through sys.
                    PythonEngine.RunSimpleString(python_io);

                    int result = PythonEngine.RunSimpleString(CodeBox.Text);

                    // RunSimpleString returns -1 when the code raises. The traceback then goes to
                    // the redirected stderr.
                    if (result != -1)
                    {
                        CodeResBox.Text = sys.stdout.getvalue().ToString();
                    }
                    else
                    {
                        CodeResBox.Text = sys.stderr.getvalue().ToString();
                    }
                }
            }
            catch (Exception e)
            {
                CodeResBox.Text = e.Message;
            }
            PythonEngine.Shutdown();
        }

        private String getPythonPath()
        {
            // %userprofile% stays unexpanded here, and addPythonPath expands it before checking
            // the folder.
            var programPath = @"%userprofile%\AppData\Local\Programs\Fiddler";
            var pc = Path.Combine(programPath, @"Scripts\python37");

            PathBox.Text = pc;
            return pc;
        }
        /// <summary>
        /// Points the engine at the given install and prepends it to the process PATH so the Python
        /// DLL can be found. It returns false, changing nothing, when the folder does not exist
        /// once %userprofile% and other variables are expanded.
        /// It must run before PythonEngine.Initialize to have any effect.
        /// </summary>
        private bool addPythonPath(string pythonPath)
        {
            string pythonHome = Environment.ExpandEnvironmentVariables(pythonPath);
            DirectoryInfo di = new DirectoryInfo(pythonHome);
            if (!di.Exists) return false;

            AddEnvPath(pythonHome);
            PythonEngine.PythonHome = pythonHome;
            PythonEngine.PythonPath = string.Join(Path.PathSeparator.ToString(), new string[]
            {
                PythonEngine.PythonPath,
                Path.Combine(pythonHome, "Lib"),
                Path.Combine(pythonHome, "Lib\\site-packages"),
                Path.Combine(pythonHome, "DLLs"),
                Path.Combine(pythonHome, "Script")
            });
            return true;
        }

        private void AddEnvPath(params string[] paths)
        {
            // Only non-empty entries not already on PATH are added, and they go first so they are
            // searched before existing entries. The change is limited to this process.
            var envPaths = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator).ToList();
            envPaths.InsertRange(0, paths.Where(x => x.Length > 0 && !envPaths.Contains(x)).ToArray());
            Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator.ToString(), envPaths), EnvironmentVariableTarget.Process);
        }
    }
}
