namespace DorneNo.Common.Interfaces;

/// <summary>
/// Contracts of the table repositories in DorneNo.Common.Repositories, one per repository.
/// Nothing calls a member through them yet, so they declare none.
/// </summary>
public interface IAppRepository { }

public interface IAppTokenRepository { }

public interface IAssetMgmtSystemRepository { }

public interface IConfigurationRepository { }

public interface IDeployRequestAppStatusRepository { }

public interface IDeployRequestDeviceStatusRepository { }

public interface IDeployRequestRepository { }

public interface IDeviceGroupAssignmentRepository { }

public interface IDeviceGroupRepository { }

public interface IDeviceRepository { }

public interface IEnrollmentProfileRepository { }

public interface ILocationRepository { }

public interface INotificationTemplateRepository { }

public interface IPurchaseRequestRepository { }

public interface IScopeTagRepository { }

public interface IUserRepository { }
