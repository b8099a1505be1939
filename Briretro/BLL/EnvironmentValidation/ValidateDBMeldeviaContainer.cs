/*
 * Environment check that the MeldeviaContainer Entity Framework context can open a database
 * connection.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace Briretro.BLL.EnvironmentValidation
{
    public class ValidateDBMeldeviaContainer : IEnvironmentValidation
    {
        public IEnumerable<Type> DependentValidations => null;

        public string TestName => "Is the database connectionstring 'MeldeviaContainer' accessible";

        public bool AnonymousContextAllowed => true;

        bool IEnvironmentValidation.ShouldRunInThisContext => true;

        public Func<IssueFixResult> FixIssue { get; }

        /// <summary>
        /// Opens and closes the connection once. Any exception, whether from building the context
        /// or from opening the connection, becomes a Failed result, and its message is appended
        /// only outside an anonymous context. The using block disposes the context on both paths.
        /// </summary>
        public EnvironmentValidationResult Run(bool isAnonymousContext)
        {
            try
            {
                using (var context = new DAL.EF.DAL.MeldeviaContainer())
                {
                    context.Database.Connection.Open();
                    context.Database.Connection.Close();
                    return new EnvironmentValidationResult(EnvironmentValidationStatus.Success, "Connection successfull");
                }
            }
            catch (Exception ex)
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Failed, $"Connection failed{(isAnonymousContext ? "" : $": {ex.Message}")}");
            }
        }

    }
}
