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
			// An expression, not a delegate, so that ProjectTo translates it as well. A null gender maps
			// to null, and so does any value outside the three listed, so new Gender members must be
			// added here.
			.ConvertUsing(val => val == Gender.Male ? Genero.Hombre
				: val == Gender.Female ? Genero.Mujer
				: val == Gender.Other ? Genero.Otro
				: (Genero?)null);
	}
}
