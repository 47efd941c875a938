/*
 * Registers the AutoMapper map that copies an IPInfoModel's matching properties onto an IPInfo
 * entity.
 */
using AutoMapper;
using Model.TuningSection;

namespace Log.IPInfoSection;

public class IPInfoProfile : Profile
{
    public IPInfoProfile()
    {
        CreateMap<IPInfoModel, IPInfo>();
    }
}
