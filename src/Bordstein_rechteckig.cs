/*
 * Forwards a subassembly's Draw and parameter calls to a class in a helper assembly that is built
 * at runtime from a text template. The static constructor runs once, before the type is first
 * used. It checks whether the compiled helper beside this assembly is missing or older than the
 * template in the host program's folder. If so, it regenerates the helper by filling in
 * placeholders and compiling with CodeDom. It then loads the helper and caches one instance and
 * four MethodInfo handles in static fields. Every public instance method invokes the matching
 * cached method on that one shared instance.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using System.Runtime.CompilerServices;

namespace Subassembly
{
    class Bordstein_rechteckig
    {
        /// <summary>
        /// The single proxy object that every Bordstein_rechteckig instance forwards to;
        /// InitializeMethods sets it once.
        /// </summary>
        private static object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;

        static Bordstein_rechteckig ()
        {
            // The proxy DLL sits beside the executing assembly, while the template comes from the
            // host executable's folder, so the two directories can differ.
            string PATH_CodeDomPOC_Bordstein_rechteckig_Dll = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string PATH_CodeDomPOC_Bordstein_rechteckig_Proxy_Dll = Path.Combine(PATH_CodeDomPOC_Bordstein_rechteckig_Dll, "6f745c51c5724d14bf9d5e347c440dcd_Proxy.dll");
            string PATH_AutoCAD_Civil3d_Install = Path.GetDirectoryName(Application.ExecutablePath);
            string PATH_CodeDomPOC_Bordstein_rechteckig_Proxy_Dll_Tpl = Path.Combine(PATH_AutoCAD_Civil3d_Install, "ProxyDllTemplate.tpl");

            //Need to generate the 6f745c51c5724d14bf9d5e347c440dcd_Proxy.dll for the first time
            //Or if the newer template file (ProxyDllTemplate.tpl) is provided in AutoCAD Civl 3D installation folder
            bool needGenerateNewProxy = false;

            // Rules: no proxy means build; a proxy with a newer template means rebuild; a proxy
            // with no template, or with a template that is not newer, is kept. Example: proxy
            // written at 10:00 and template at 11:00 gives 10:00 < 11:00, so it is rebuilt.
            if (!File.Exists(PATH_CodeDomPOC_Bordstein_rechteckig_Proxy_Dll))
            {
                //Will generate a new 6f745c51c5724d14bf9d5e347c440dcd_Proxy.dll 
                needGenerateNewProxy = true;
            }
            else
            {
                if (File.Exists(PATH_CodeDomPOC_Bordstein_rechteckig_Proxy_Dll_Tpl))
                {
                    if (File.GetLastWriteTime(PATH_CodeDomPOC_Bordstein_rechteckig_Proxy_Dll) < File.GetLastWriteTime(PATH_CodeDomPOC_Bordstein_rechteckig_Proxy_Dll_Tpl))
                        //There is a newer template file, Will generate a new 6f745c51c5724d14bf9d5e347c440dcd_Proxy.dll 
                        needGenerateNewProxy = true;
                }
                else
                {
                    //Current 6f745c51c5724d14bf9d5e347c440dcd_Proxy.dll works well.
                }
            }

            // This branch needs the template to exist. If both the proxy and the template are
            // missing, ReadAllText throws FileNotFoundException out of the static constructor.
            if (needGenerateNewProxy)
            {
                string proxyFileTemplateString = File.ReadAllText(PATH_CodeDomPOC_Bordstein_rechteckig_Proxy_Dll_Tpl);
                // Each placeholder is replaced literally; a placeholder the template lacks leaves
                // the text unchanged.
                string proxyFileString = proxyFileTemplateString.Replace("%SubassemblyClassName_Proxy%", "Bordstein_rechteckig");
                proxyFileString = proxyFileString.Replace("%XamlFileName_Proxy%", "6f745c51c5724d14bf9d5e347c440dcd");
                proxyFileString = proxyFileString.Replace("%Version_Proxy%", "10.5.604.0");
                string sys_windows_forms_DLL = "System.Windows.Forms.dll";
                string csharp_DLL = "Microsoft.CSharp.dll";
                string sys_DLL = "System.dll";
                string[] assembliesReferenced = new string[] { sys_windows_forms_DLL, csharp_DLL, sys_DLL };
                // The old proxy is removed before compiling so the compiler writes a fresh file at
                // the same path; if deletion fails, the exception propagates from the static
                // constructor.
                if (File.Exists(PATH_CodeDomPOC_Bordstein_rechteckig_Proxy_Dll))
                    File.Delete(PATH_CodeDomPOC_Bordstein_rechteckig_Proxy_Dll);
                //Compile the proxy source:
                CompileCodes(proxyFileString, assembliesReferenced, PATH_CodeDomPOC_Bordstein_rechteckig_Proxy_Dll);
            }
            //Initialize the proxy object and methods
            InitializeMethods(PATH_CodeDomPOC_Bordstein_rechteckig_Proxy_Dll);
        }

        /// <summary>
        /// Loads the DLL and requires the named type, since throwOnError true makes a missing type
        /// throw. It then caches the four methods by name and builds one instance.
        /// </summary>
        private static void InitializeMethods(string dllFile)
        {
            try
            {
                Assembly asm = Assembly.LoadFrom(dllFile);
                //Get the type of Bordstein_rechteckig
                Type typeI = asm.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Bordstein_rechteckig", true);

                _DrawMethod = typeI.GetMethod("Draw");
                _GetLogicalNamesMethod = typeI.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = typeI.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = typeI.GetMethod("GetOutputParameters");
                // CreateInstance needs a public parameterless constructor on the proxy type.
                _subassemblyProxy = Activator.CreateInstance(typeI);
            }
            catch (Exception ex)
            {
                // If any step above throws, the error is passed on with its cause, as a failed
                // compile is, instead of leaving the fields null for the forwarding methods.
                throw new ApplicationException("Failed to load the proxy assembly!", ex);
            }
        }

        /// <summary>
        /// The third CompilerParameters argument requests debug information. Only errors abort the
        /// build, and they are joined one per line into the exception message; warnings are
        /// ignored.
        /// </summary>
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            System.CodeDom.Compiler.CompilerParameters pms = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            pms.GenerateExecutable = false;
            using (Microsoft.CSharp.CSharpCodeProvider cf = new Microsoft.CSharp.CSharpCodeProvider())
            {
                System.CodeDom.Compiler.CompilerResults compilerResult = cf.CompileAssemblyFromSource(pms, sourceCodes);

                if (compilerResult.Errors.HasErrors)
                {
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, compilerResult.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
                }
            }
        }

        /// <summary>
        /// Needs the static constructor to have succeeded; after a failed type initialization, any
        /// use of this class throws TypeInitializationException.
        /// </summary>
        public void Draw()
        {
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// An exception thrown inside the proxy method arrives wrapped in
        /// TargetInvocationException, as with the other forwarders.
        /// </summary>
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

        /// <summary>
        /// The constructor does no work itself; creating the first instance triggers the static
        /// constructor if it has not already run.
        /// </summary>
        public Bordstein_rechteckig()
        {
        }
    }
}
