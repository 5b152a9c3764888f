using System;
using AutoMapper;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.Mapeos;

public class MapaGeneros:Profile
{
	public MapaGeneros()
	{
		this.CreateMap<Gender?, Genero?>(MemberList.None)
			.ConstructUsing((val,dest)=>{
				// A null gender maps to null; any value outside the three listed throws, so new
				// Gender members must be added here.
				switch(val){
					case null: return null;
					case Gender.Male: return Genero.Hombre;
					case Gender.Female: return Genero.Mujer;
					case Gender.Other: return Genero.Otro;
					default: throw new NotImplementedException("Género no valido");
				}
			});
	}
}
