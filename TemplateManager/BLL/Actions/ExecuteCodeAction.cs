/*
 * Runs a method named in the template by reflection. It resolves the type from a type string,
 * finds the method by name, gets an instance from the IoC container, converts the string
 * parameters and invokes the method. Methods that return a Task are run on the thread pool and
 * waited on. The result is discarded, and failures are rethrown as a plain Exception that carries
 * the innermost message and stack trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using TemplateManager.BLL.Actions;

using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;

namespace TemplateManager.BLL.Actions
{
    [Serializable]
    public class ExecuteCodeAction : SiteProvisioningAction
    {
        /// <summary>
        /// Combination of the Type and assembly where the method is located
        /// </summary>
        [XmlElement("Type")]
        public string type { get; set; }

        /// <summary>
        /// The name of the method to execute
        /// </summary>
        [XmlElement("Method")]
        public string method { get; set; }

        /// <summary>
        /// A collection of parameters that will be passed to executed method
        /// </summary>
        [XmlArray("Parameters")]
        [XmlArrayItem("Parameter")]
        public Parameter[] parameters { get; set; }

        [Serializable]
        public class Parameter
        {
            [XmlAttribute("type")]
            public string type { get; set; }

            [XmlText]
            public string value { get; set; }
        }

        protected override object Execute(ActionUtils actionUtils)
        {

            var objectType = Type.GetType(this.type);
            if (objectType == null)
            {

                // The fallback splits "Namespace.Worker, AssemblyName" at commas and picks the
                // first loaded assembly whose full name contains the trimmed second part. A string
                // without a comma, or one that matches no assembly, throws here, outside the try.
                string[] divTypes = type.Split(',');
                objectType = AppDomain.CurrentDomain.GetAssemblies().Where(t => t.FullName.IndexOf(divTypes[1].Trim(' ')) > -1).ToList()[0].GetType(divTypes[0], false);
            }
            if (objectType == null)
            {
                throw new Exception("Could not execute CodeAction. Invalid 'Type' specified: " + this.type);
            }
            // Looking up by name alone throws AmbiguousMatchException when the method is
            // overloaded.
            var methodInfo = objectType.GetMethod(this.method);
            if (methodInfo == null)
            {
                throw new Exception("Could not execute CodeAction. Invalid 'Method' specified: " + this.method);
            }

            var obj = Briretro.BLL.IoC.Ioc.Resolve(objectType);
            if (obj == null)
            {
                throw new Exception("Could not execute CodeAction. Could not instantiate Type '" + this.type + "'");
            }

            var methodParameters = this.GetMethodParameters(actionUtils);
            try
            {
                if (typeof(Task).IsAssignableFrom(methodInfo.ReturnType))
                {
                    // The current HttpContext is captured on the calling thread and handed to the
                    // resolved context data before the method runs on a pool thread; it is cleared
                    // afterwards.
                    var ctx = Briretro.BLL.IoC.Ioc.Resolve<Briretro.BLL.Context.IContextData>();
                    ctx.SetHttpContext(System.Web.HttpContext.Current);

                    // Task.Run with a Task-returning lambda unwraps it, so Wait blocks until the
                    // method's own task finishes, and errors from that task arrive wrapped in
                    // AggregateException.
                    Task
                      .Run(() =>
                      {
                          return (Task)methodInfo.Invoke(obj, methodParameters.ToArray());
                      }
                      )
                      .Wait();
                    ctx.SetHttpContext(null);
                }
                else
                {
                    methodInfo.Invoke(obj, methodParameters.ToArray());

                }
            }
            catch (TargetParameterCountException)
            {
                // Only the direct Invoke reaches this handler; in the Task branch the same error
                // arrives wrapped and goes to the general handler.
                throw new Exception("Could not execute CodeAction. Parameter count dosnt match the specified method");
            }
            catch (Exception e)
            {
                // Unwrapping to the innermost exception strips TargetInvocationException and
                // AggregateException layers, so the message names the underlying cause.
                while (e.InnerException != null)
                {
                    e = e.InnerException;
                }
                throw new Exception("Execute code exception: (" + e.Message + ") :" + e.StackTrace);
            }

            return null;
        }

        private IEnumerable<object> GetMethodParameters(ActionUtils actionUtils)
        {
            // The sequence is lazy, so conversion runs when ToArray is called inside the try, and
            // the general handler rethrows a bad parameter type. A Parameter of type
            // "System.Int32" with text "42" becomes the int 42 after variable replacement.
            foreach (var prm in this.parameters ?? new Parameter[0])
            {
                var type = Type.GetType(prm.type);
                if (type == null)
                {
                    throw new Exception("Could not execute CodeAction. Invalid parameter type '" + prm.type + "'");
                }
                var conv = TypeDescriptor.GetConverter(type);
                var val = actionUtils.ReplaceVariables(prm.value);
                yield return conv.ConvertFrom(val);
            }
        }
    }
}
