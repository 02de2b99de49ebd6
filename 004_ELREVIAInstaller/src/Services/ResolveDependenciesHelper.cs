/*
 * Holds the repository, local package handler, progress sink and a UI flag as init-only settings.
 * They can be set only in an object initializer, and any of the references may be null.
 */
using Deployment.Common;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using Deployment.Search;
using Deployment.Search.Package;
using Deployment.Storage;
using Newtonsoft.Json;
using System;

#nullable enable
namespace ELREVIA.Installer.Services;

public class ResolveDependenciesHelper
{
    public IPackageRepository? PackageRepository { get; init; }

    public ILocalPackageHandler? PackageHandler { get; init; }

    public IRepositoryProgress? Progress { get; init; }

    public bool HideReferencesInUI { get; init; }
}
