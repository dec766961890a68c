/*
 * Gives derived application services shared protected access to one unit of work and one object
 * mapper, both supplied through the constructor.
 */
using AutoMapper;
using CleanArchitecture.Application.Common.Models;
using AlveNia.Application.Common.Interfaces;

namespace AlveNia.Application.Common
{
    public abstract class BaseService
    {
        protected IUnitOfWork _unitOfWork;
        protected IMapper _mapper;
        protected BaseService(IUnitOfWork unitOfWork, IMapper mapper)
        {
            _unitOfWork = unitOfWork;
            _mapper = mapper;
        }
    }
}
