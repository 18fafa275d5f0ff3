// The stand-in host's start: plays Word for one add-in, as Word loads a VSTO add-in: creates it, starts it, draws its ribbons.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Office.Tools.Word;
using Word = Microsoft.Office.Interop.Word;

namespace WordHost
{
    internal static class Program
    {
        /// <summary>
        /// WordHost.exe ADDIN.dll [DOCUMENT.docx]
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: WordHost.exe ADDIN.dll [DOCUMENT.docx]");
                return 2;
            }

            // Mono's web requests go on with their steps through the synchronization context of the thread that started
            // them: with WinForms' context on this thread, a SOAP call the add-in makes from a button or a pane blocks this
            // thread waiting for a step queued to this same thread, until the call times out. Without it the steps run on
            // the thread pool, as the framework's web requests do.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.ThreadException += (sender, e) => HostForm.Run(() => { throw e.Exception; });
            var application = new Word.Application();
            var factory = new ApplicationFactory(application);
            var ribbons = new List<RibbonBase>();
            HostForm first = null;
            application.OpenWindow = document =>
            {
                var form = new HostForm(application, document, ribbons);
                application.ActiveWindow = form.Window;
                if (first == null)
                {
                    first = form;
                }
                else
                {
                    form.Show();
                }
                return form.Window;
            };

            var addInType = Assembly.LoadFrom(Path.GetFullPath(args[0])).GetTypes()
                .First(t => typeof(AddInBase).IsAssignableFrom(t) && !t.IsAbstract);
            var addIn = (AddInBase)Activator.CreateInstance(addInType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new object[] { factory, null }, null);

            if (args.Length > 1 && File.Exists(args[1]))
            {
                object fileName = args[1], missing = Type.Missing, readOnly = false;
                application.Documents.Open(ref fileName, ref missing, ref readOnly, ref missing, ref missing, ref missing, ref missing, ref missing,
                    ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
            }
            else
            {
                application.Documents.Add();
            }

            ribbons.AddRange(addIn.Load().OfType<RibbonBase>());
            System.Windows.Forms.Application.Run(first);
            addIn.Unload();
            return 0;
        }
    }
}
