/*
 * Forwards four parameterless calls to one instance of a type held in a proxy DLL that sits beside
 * the running assembly. The static constructor rebuilds that DLL from a template next to the
 * executable when the DLL is missing or older than the template. To rebuild, it fills in the
 * template's placeholders and compiles the result with CodeDom. It then loads the DLL by
 * reflection, resolves the four methods by name and creates the shared instance, all kept in
 * static fields. Any failure there escapes the static constructor, so callers see it as a
 * TypeInitializationException.
 */
using System;

namespace Subassembly
{
    class Rahmenbruecke_1
    {
        /// <summary>
        /// One proxy instance shared by every Rahmenbruecke_1 object, created once in
        /// InitializeMethods.
        /// </summary>
        static object _subassemblyProxy;
        /// <summary>
        /// Method handles resolved by name on the proxy type; GetMethod yields null when no such
        /// public method exists.
        /// </summary>
        static System.Reflection.MethodInfo _DrawMethod;
        static System.Reflection.MethodInfo _GetLogicalNamesMethod;
        static System.Reflection.MethodInfo _GetInputParametersMethod;
        static System.Reflection.MethodInfo _GetOutputParametersMethod;

        #region Initialize Proxy dll related variables

        static Rahmenbruecke_1()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            // Get the directory of the currently running code.
            string executingDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // Get the path of the proxy dll.
            string dllFile = System.IO.Path.Combine(executingDir, "763171cc51c545379a1a4efb13203bf2_Proxy.dll");

            // Get the path of the template, which lies in the directory of the running executable.
            string templateToUseDir = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string templateToUse = System.IO.Path.Combine(templateToUseDir, "ProxyDllTemplate.tpl");

            bool requiresRegen = false;

            // Decision: no DLL means rebuild; a DLL without a template is reused as is; a DLL with
            // a template is rebuilt only if it is older.
            if (System.IO.File.Exists(dllFile))
            {
                if (System.IO.File.Exists(templateToUse))
                {
                    var dllFileTime = System.IO.File.GetLastWriteTime(dllFile);
                    var templateToUseFileTime = System.IO.File.GetLastWriteTime(templateToUse);
                    // Example: a DLL written at 10:00 and a template saved at 11:00 gives a
                    // rebuild, while equal timestamps keep the existing DLL.
                    if (dllFileTime < templateToUseFileTime) requiresRegen = true;
                }
                else
                {
                    requiresRegen = false; // the proxy dll already exists and the templateToUse is gone: reuse the dll.
                }
            }
            else requiresRegen = true;

            if (requiresRegen)
            {
                // On this path the template must exist, otherwise ReadAllText throws
                // FileNotFoundException out of the static constructor.
                string allCodesTemplate = System.IO.File.ReadAllText(templateToUse);
                string allCodes = allCodesTemplate.Replace("%SubassemblyClassName_Proxy%", "Rahmenbruecke_1");
                allCodes = allCodes.Replace("%XamlFileName_Proxy%", "763171cc51c545379a1a4efb13203bf2");
                allCodes = allCodes.Replace("%Version_Proxy%", "11.0.659.0");

                string[] referencedAssemblies = { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };


                // Removing the old DLL first means a failed compile leaves no DLL behind, so the
                // next run tries to rebuild again.
                if (System.IO.File.Exists(dllFile)) System.IO.File.Delete(dllFile);
                CompileCodes(allCodes, referencedAssemblies, dllFile);
            }

            // Runs whether or not a rebuild happened, so the fields are always filled from the DLL
            // now on disk.
            InitializeMethods(dllFile);
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            {
                System.Reflection.Assembly subassemblyDLL = System.Reflection.Assembly.LoadFrom(dllFile);

                // Passing true makes GetType throw when the type is absent, and the catch below
                // then wraps that error.
                Type subassemblyType = subassemblyDLL.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Rahmenbruecke_1", true);
                _DrawMethod = subassemblyType.GetMethod("Draw");
                _GetLogicalNamesMethod = subassemblyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = subassemblyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = subassemblyType.GetMethod("GetOutputParameters");

                _subassemblyProxy = Activator.CreateInstance(subassemblyType);
            }
            catch (Exception e)
            {
                throw new System.ApplicationException("Failed to load the proxy from " + dllFile + "!", e);
            }
        }

        static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // Compiler Setup
            System.CodeDom.Compiler.CompilerParameters options = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            // The third constructor argument asks for debug information, and GenerateExecutable
            // false produces a library at outputDLLPath.
            options.GenerateExecutable = false;
            // compile to a dll

            using (Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                var results = provider.CompileAssemblyFromSource(options, sourceCodes);

                // Lists each compiler error on its own line in the exception message.
                if (results.Errors.HasErrors)
                {
                    throw new System.ApplicationException("Failed to compile assembly from source!" + Environment.NewLine
                        + string.Join(Environment.NewLine, System.Linq.Enumerable.Cast<object>(results.Errors)));
                }
            }
        }
        #endregion

        #region Subassembly entry points
        public void Draw()
        {
            // The target takes no arguments, so null is passed, and its return value is discarded.
            // Exceptions from inside the proxy arrive wrapped in TargetInvocationException.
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
        #endregion
    }
}
