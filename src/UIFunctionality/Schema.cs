namespace UIFunctionality
{
    /// <summary>
    /// The content of schema.json: the PostgreSQL schema that holds the scheduler tables.
    /// </summary>
    public class Schema
    {
        public string SchemaName { get; set; }
    }
}
