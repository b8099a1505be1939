namespace TemplateManager.BLL.Strategi
{
    /// <summary>
    /// Implementations must return the value with every variable replaced.
    /// </summary>
    public interface IReplaceVariablesStrategy
    {
        /// <summary>
        /// Erstat skabelon variable i tekst
        /// </summary>
        /// <param name="value">Værdi der indeholder variable der skal erstattes</param>
        /// <returns>værdi fuldt erstattet</returns>
        string ReplaceVariables(string value);
    }
}
