namespace App.Serialization {
	internal static class PermissionChecker {
		/// <summary>
		/// True when the behaviour flags hold the schema-only bit (2, as
		/// System.Data.CommandBehavior.SchemaOnly).
		/// </summary>
		public static bool IsSchemaOnly(int behavior) {
			return (behavior & (int)System.Data.CommandBehavior.SchemaOnly) != 0;
		}
	}
}
