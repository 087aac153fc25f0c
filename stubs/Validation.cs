// Stand-in for Microsoft.Practices.EnterpriseLibrary.Validation (the Enterprise Library validation block), which
// no package served here provides. It holds only what the library calls: a list of results that is valid while
// it is empty, and the message of each result.

using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Practices.EnterpriseLibrary.Validation
{
    /// <summary>
    /// One broken validation rule.
    /// </summary>
    public class ValidationResult
    {
        public ValidationResult(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    /// <summary>
    /// The results of one validation; valid when no rule was broken.
    /// </summary>
    public class ValidationResults : IEnumerable<ValidationResult>
    {
        private readonly List<ValidationResult> _results = new List<ValidationResult>();

        public bool IsValid
        {
            get { return _results.Count == 0; }
        }

        public void AddResult(ValidationResult result)
        {
            _results.Add(result);
        }

        public IEnumerator<ValidationResult> GetEnumerator()
        {
            return _results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
