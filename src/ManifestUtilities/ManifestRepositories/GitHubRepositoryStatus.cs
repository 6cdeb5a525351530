/*
 * Adds a validation state to the update status, raising PropertyChanged through the inherited
 * SetField, which fills in ValidationStatus as the property name.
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
            get => validationStatus;
            set => this.SetField(ref validationStatus, value);
        }
    }
}
