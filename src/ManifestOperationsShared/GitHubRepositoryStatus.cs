/*
 * Extends the repository status with a three-state validation result, stored through the base
 * SetField together with the property name.
 */
namespace NORSANEX.Manifests {
    public class GitHubRepositoryStatus : UpdatingRepositoryStatus {
        
        public enum ValidationStatuses {
            NotValidated,
            Valid,
            Invalid
        }

        private ValidationStatuses validationStatus;
        public ValidationStatuses ValidationStatus {
            get {
                return validationStatus;
            }

            set {
                SetField(ref validationStatus, value, nameof(ValidationStatus));
            }
        }
    }
}
