using System;
using System.IO;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.CSharp;

namespace Subassembly
{
    // This class contains code to compile the proxy dll and loading this dll.
    // Method GetLogicalNames will call the method defined in the proxy class
    // which in turn will get the logical names from subassembly class.
    // Method GetInputParameters will call the method defined in the proxy class
    // which in turn will get the input parameter definitions from subassembly class.
    internal class Variable_Schicht
    {
        // Declare a reference to the instance of the proxy class in the proxy dll
        private static object _subassemblyProxy = null;
        
        // Declare references to the method of proxy dll
        // These methods should match the methods defined in the proxy class in the proxy dll
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;

        // Static constructor which will be triggered before any static member is accessed
        static Variable_Schicht()
        {
            // Get output path of proxy dll
            string outputDllFileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "53317d85c2c74622835f2e115b371038_Proxy.dll");

            // Determine if we need to regenerate the proxy dll
            // If the proxy dll doesn't exist or the template file is newer than the proxy dll,
            // we will regenerate the proxy dll by replacing the placeholders for class name, xaml file name and version
            // in the proxy code template with the real ones defined in the subassembly
            string templatePath = Path.GetDirectoryName(Application.ExecutablePath);
            string templateFileName = Path.Combine(templatePath, "ProxyDllTemplate.tpl");
            bool needRegenerateProxyDll = false;
            if (!File.Exists(outputDllFileName))
                needRegenerateProxyDll = true;
            else
            {
                if (File.Exists(templateFileName))
                {
                    DateTime dllWriteTime = File.GetLastWriteTime(outputDllFileName);
                    DateTime templateWriteTime = File.GetLastWriteTime(templateFileName);
                    // Regeneration depends only on write times: editing the template bumps its
                    // timestamp and forces a rebuild, while a dll at least as new as the template
                    // is reused as is.
                    if (dllWriteTime < templateWriteTime)
                        needRegenerateProxyDll = true;
                }
            }

            // Regenerate the proxy dll
            if (needRegenerateProxyDll)
            {
                // Reached only when the dll is missing or older than the template; if the dll is
                // missing and the template is missing too, ReadAllText throws and the type
                // initializer fails.
                string codes = File.ReadAllText(templateFileName);
                codes = codes.Replace("%SubassemblyClassName_Proxy%", "Variable_Schicht");
                codes = codes.Replace("%XamlFileName_Proxy%", "53317d85c2c74622835f2e115b371038");
                codes = codes.Replace("%Version_Proxy%", "12.0.842.0");

                string[] refAssemblies = new string[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };

                // The old dll is removed before compiling, so a failed compile leaves no dll
                // behind and the next type load rebuilds instead of loading stale code.
                if (File.Exists(outputDllFileName))
                    File.Delete(outputDllFileName);
                CompileCodes(codes, refAssemblies, outputDllFileName);
            }

            // Initialize the proxy class and its methods
            InitializeMethods(outputDllFileName);
        }

        // Load the proxy dll and initialize the instance in the proxy class as well as methods of that instance
        private static void InitializeMethods(string dllFile)
        {
            try
            {
                Assembly asm = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw when the type is absent; the catch below passes
                // it on as the cause, so the type fails to load instead of leaving the fields null.
                Type t = asm.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Variable_Schicht", true);

                _DrawMethod = t.GetMethod("Draw");
                _GetLogicalNamesMethod = t.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = t.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = t.GetMethod("GetOutputParameters");

                // The instance is created last, so a failure in any earlier step leaves
                // _subassemblyProxy null.
                _subassemblyProxy = Activator.CreateInstance(t);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to load the proxy class from " + dllFile, ex);
            }
        }

        // Component to compile a proxy dll
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks the compiler for debug information alongside the dll.
            CompilerParameters cp = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            cp.GenerateExecutable = false;
            
            // Invoke compilation
            using(CSharpCodeProvider codeProvider = new CSharpCodeProvider())
            {
                CompilerResults cr = codeProvider.CompileAssemblyFromSource(cp, sourceCodes);
                if(cr.Errors.HasErrors)
                {
                    StringBuilder errors = new StringBuilder();
                    foreach (CompilerError error in cr.Errors)
                        errors.AppendLine(error.ToString());
                    // Thrown from the static constructor, this surfaces to callers as a
                    // TypeInitializationException, and the type stays unusable for the life of the
                    // process.
                    throw new ApplicationException("Failed to compile assembly from source!" + errors.ToString());
                }
            }
        }
        
        public void Draw()
        {
            // The call takes no arguments and discards any return value; an exception raised
            // inside the proxy arrives wrapped in a TargetInvocationException.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        { 
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
