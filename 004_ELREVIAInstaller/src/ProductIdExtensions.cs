using System;
using System.Collections.Generic;
using ELREVIA.Installer.Customization;
using Deployment.Repository;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer
{
	/// <summary>
	/// Extension class for IProductId.
	/// <remarks>
	/// The main reason of this class is to provide a way to convert an IProductId to a SetupId.
	/// </remarks>
	/// </summary>
	public static class ProductIdExtensions
	{
		private static readonly Version MinimalEssentialsOnlyVersion = new Version("3.5.21.0");

		/// <summary>
		/// Retrieves the setup ID from the specified product ID.
		/// </summary>
		/// <param name="productId">The product ID from which to retrieve the setup ID.</param>
		/// <param name="setupId">When this method returns, contains the setup ID corresponding to the specified product ID, if the retrieval is successful; otherwise, null.</param>
		/// <returns>true if the setup ID could be successfully retrieved; otherwise, false.</returns>
		public static bool GetSetupId(this IProductId productId, out ArtifactId<SetupKey, SetupVersion> setupId)
		{
			setupId = null;
			// A DefaultProductId already carries a setup id; its fields are copied into a new
			// SetupId, so the caller gets its own object.
			if (productId is DefaultProductId defaultProductId)
			{
				setupId = new SetupId(
					new SetupKey
					{
						Generation = defaultProductId.SetupId.Key.Generation,
						Bit = defaultProductId.SetupId.Key.Bit,
						Product = defaultProductId.SetupId.Key.Product
					},
					new SetupVersion
					{
						Patch = defaultProductId.SetupId.Version.Patch,
						Build = defaultProductId.SetupId.Version.Build,
						Hotfix = defaultProductId.SetupId.Version.Hotfix,
						Annotation = defaultProductId.SetupId.Version.Annotation
					});
				return true;
			}

			// Other products build the key from IProductId properties, with Generation stored as
			// its string form.
			var setupKey = new SetupKey
			{
				Bit = productId.Bit,
				Generation = productId.Generation.ToString(),
				Product = productId.ProductName
			};

			// Mapping is Major to Patch, Minor to Hotfix and Build to Build. A two-part Version
			// has Build -1, which becomes 0, so 2.1 gives Patch 2, Hotfix 1, Build 0.
			if (productId.Version != null)
			{
				var version = new SetupVersion
				{
#pragma warning disable CS0618 // Type or member is obsolete
					Annotation = productId.VersionAnnotation,
					Build = productId.Version.Build == -1 ? 0 : productId.Version.Build,
					Hotfix = productId.Version.Minor,
					Patch = productId.Version.Major
#pragma warning restore CS0618 // Type or member is obsolete
				};

				setupId = new ArtifactId<SetupKey, SetupVersion>(setupKey, version);
			}
			else
			{
				// Without a version an empty SetupVersion is used, so the method returns true on
				// every path.
				setupId = new ArtifactId<SetupKey, SetupVersion>(setupKey, new SetupVersion());
			}

			return true;
		}

		/// <summary>
		/// Converts a product version to a composite version.
		/// The composite version is calculated by combining the version's generation with a patch version.
		/// </summary>
		/// <param name="productId">The IProductId representing the product version.</param>
		/// <returns>The composite version.</returns>
		public static Version GetCompositeVersion(this IProductId productId)
		{
			// Example: version 1.3 with generation 3.5.18 gives update 13 and the result
			// 3.5.18.13. A hotfix above 9 runs into the next patch, so 1.12 and 2.2 both give
			// update 22.
			var patch = productId.Version.Major;
			var hotfix = productId.Version.Minor;
			var generation = productId.Generation.Build;
			var update = patch * 10 + hotfix;
			return new Version(3, 5, generation, update);
		}

		/// <summary>
		/// Converts a SetupId to an IProductId representation. 
		/// </summary>
		/// <param name="setupId">The SetupId to convert.</param>
		/// <param name="providers">The collection of IInstallationProvider instances. Only required for non ELREVIA products.</param>
		/// <returns>The IProductId representation of the SetupId.</returns>
		public static IProductId ToProductId(this ArtifactId<SetupKey, SetupVersion> setupId, IEnumerable<ELREVIA.Installer.Customization.IInstallationProvider> providers = null)
		{
			// Product names are matched exactly and case-sensitively; only these two bypass the
			// providers.
			if (setupId.Key.Product == "ELREVIA" || setupId.Key.Product == "ELREVIA EO")
			{
				return new DefaultProductId(setupId);
			}

			// Both provider lookups must succeed. A missing key or version throws the same
			// ArgumentException as having no providers at all.
			if (providers != null)
			{
				var productKey = providers.GetProductKey(setupId.Key);
				if (productKey == null)
				{
					throw new ArgumentException(string.Format(Properties.Resources.NoProviderFor_0_Found, setupId.Key.Product));
				}

				var productVersion = providers.GetProductVersion(productKey, setupId.Version.Patch, setupId.Version.Hotfix, setupId.Version.Build, setupId.Version.Annotation);
				if (productVersion == null)
				{
					throw new ArgumentException(string.Format(Properties.Resources.NoProviderFor_0_Found, setupId.Key.Product));
				}

				return providers.GetProductId(productKey, productVersion);
			}

			throw new ArgumentException(string.Format(Properties.Resources.NoProviderFor_0_Found, setupId.Key.Product));
		}

		/// <summary>
		/// Determines whether the specified <paramref name="productId"/> is an {aup:Short Target for ELREVIA Development}.
		/// </summary>
		/// <param name="productId">The <paramref name="productId"/> to be checked.</param>
		/// <returns>true if <paramref name="productId"/> is a ProductId and is an {aup:Short Target for ELREVIA Development}; otherwise, false.</returns>
		public static bool IsEssentialsOnly(this IProductId productId)
		{
			// True only for a DefaultProductId that also implements IProductId2; any other id is
			// never essentials-only.
			if (productId is DefaultProductId)
			{
				if (productId is IProductId2 productId2)
				{
					return productId2.IsEssentialsOnly;
				}
			}

			return false;
		}

		/// <summary>
		/// Determines whether the specified <paramref name="productId"/> is a {aup:Short Target for ELREVIA Development}.
		/// </summary>
		/// <param name="productId">The <paramref name="productId"/> to be checked.</param>
		/// <returns>true if the <paramref name="productId"/> and is a {aup:Short Target for ELREVIA Development}; otherwise, false.</returns>
		public static bool SupportsEssentialsOnly(this IProductId productId)
		{
			return productId is DefaultProductId && productId.Generation >= MinimalEssentialsOnlyVersion;
		}
	}
}
