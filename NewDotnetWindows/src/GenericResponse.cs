namespace NewDotnetWindows
{
    /// <summary>
    /// The envelope every connector answer is serialized in: a validation message, an operation's
    /// result, or (from the group membership calls) a list of per-group results.
    /// </summary>
    public class GenericResponse<T>
    {
        public T data { get; set; }

        public GenericResponse(T data)
        {
            this.data = data;
        }
    }
}
