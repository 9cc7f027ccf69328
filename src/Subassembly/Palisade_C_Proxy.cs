/*
 * Builds and loads a proxy DLL compiled at run time from a text template, then forwards four calls
 * to an instance of a type inside it. The static constructor decides whether the DLL must be
 * regenerated, fills the template's placeholders, compiles it through CompileCodes, and then calls
 * InitializeMethods to bind the methods by reflection. Every Palisade instance shares the one
 * proxy object and method handles held in static fields.
 */
namespace Subassembly
{
    using System;
    using System.Runtime.CompilerServices;
    using System.CodeDom.Compiler;

    internal class Palisade
    {
        /// <summary>
        /// Set once by InitializeMethods and read by the four forwarding methods, so every instance
        /// talks to the same proxy object.
        /// </summary>
        private static object _subassemblyProxy = null;
        private static System.Reflection.MethodInfo _DrawMethod = null;
        private static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;
        private static System.Reflection.MethodInfo _GetInputParametersMethod = null;
        private static System.Reflection.MethodInfo _GetOutputParametersMethod = null;

        /// <summary>
        /// Runs once, before the first use of Palisade; an exception thrown here surfaces as a
        /// TypeInitializationException on that use.
        /// </summary>
        static Palisade()
        {
            // The DLL is kept beside this assembly, while the template is looked up beside the
            // host executable.
            string currentFilePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string dllFile = System.IO.Path.Combine(currentFilePath, "084afd8aa0f84a7c9c3b1d1b9595cb07_Proxy.dll");
            bool shouldCreateProxy = false;

            string subassemblyMainFilePath = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string fileTemplate = System.IO.Path.Combine(subassemblyMainFilePath, "ProxyDllTemplate.tpl");

            if (!System.IO.File.Exists(dllFile))
            {
                shouldCreateProxy = true;
            }
            else if (System.IO.File.Exists(fileTemplate))
            {
                DateTime dllFileCreatedTime = System.IO.File.GetLastWriteTime(dllFile);
                DateTime fileTemplateCreatedTime = System.IO.File.GetLastWriteTime(fileTemplate);

                if (dllFileCreatedTime < fileTemplateCreatedTime)
                {
                    shouldCreateProxy = true;
                }
            }
            else
            {
                // With a DLL present and no template, the existing DLL is loaded as is.
                InitializeMethods(dllFile);
                return;
            }

            if (shouldCreateProxy)
            {
                string sourceCodesByTemplate = System.IO.File.ReadAllText(fileTemplate);
                // Fills the three placeholders with a fixed class name, file name and version
                // before compiling.
                string sourceCodes = sourceCodesByTemplate.Replace("%SubassemblyClassName_Proxy%", "Palisade");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "084afd8aa0f84a7c9c3b1d1b9595cb07");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "10.5.604.0");

                string[] assembliesReferenced = new string[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };

                // Removes the stale DLL so the compiler writes a fresh file at the same path.
                if (System.IO.File.Exists(dllFile))
                {
                    System.IO.File.Delete(dllFile);
                }

                CompileCodes(sourceCodes, assembliesReferenced, dllFile);
            }

            InitializeMethods(dllFile);
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            {
                System.Reflection.Assembly assemblyFromProxyDll = System.Reflection.Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw if the type is absent; that failure, like any
                // other here, is rethrown as an ApplicationException naming the DLL path.
                Type typeOfSubassembly = assemblyFromProxyDll.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Palisade", true);

                // GetMethod returns null when no public method has the given name.
                _DrawMethod = typeOfSubassembly.GetMethod("Draw");
                _GetLogicalNamesMethod = typeOfSubassembly.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = typeOfSubassembly.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = typeOfSubassembly.GetMethod("GetOutputParameters");

                _subassemblyProxy = System.Activator.CreateInstance(typeOfSubassembly);
            }
            catch (Exception e)
            {
                throw new ApplicationException("Failed to load the proxy from " + dllFile + "!", e);
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        { 
            // The third argument asks for debug information, and GenerateExecutable set to false
            // makes the output a library.
            System.CodeDom.Compiler.CompilerParameters compilerParams = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            compilerParams.GenerateExecutable = false;

            using(Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                System.CodeDom.Compiler.CompilerResults results = provider.CompileAssemblyFromSource(compilerParams, new string[] { sourceCodes });
                // Any compile error stops here with an exception, so InitializeMethods is never
                // reached for a failed build.
                if (results.Errors.HasErrors)
                {
                    throw new ApplicationException("Failed to compile assembly from source!" + results.Errors.ToString());
                }
            }
        }

        /// <summary>
        /// Passes no arguments and discards any return value, so this works only with a
        /// parameterless target; the other three forwarders behave the same way.
        /// </summary>
        public void Draw() 
        {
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
