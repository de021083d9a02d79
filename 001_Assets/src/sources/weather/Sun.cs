/*
 * Computes approximate sun and moon directions, plus light brightness, colour and intensity terms,
 * from Declin, a date, a time of day and a rotation. The constructor does all the work once
 * through SetAstronomic. CalculateDirection turns an angle for the time of day into a unit vector.
 * SetAstronomic derives the moon phase from the day count and picks the sun or the moon as the
 * light source. Finally, Correct remaps every vector into Unity's axes.
 */
using System;
using UnityEngine;

namespace weather
{
public class Sun
{
	public Vector3 ToSun;
	public Vector3 ToMoon;
	public Vector3 ToLight;
	public Vector3 FromSun;

	public float Ambient { get; private set; }
	public float Diffuze { get; private set; }
	public float Specular { get; private set; }
	public float Bright { get; private set; }
	public Color Color;

	public Sun (int Declin, int Month, int Day, int Hours, int Minutes, int Rotation)
	{
		SetAstronomic (Declin, Month, Day, Hours + Minutes / 60.0f, Rotation);
	}

	// Вычисление направления на Солнце или Луну по времени суток
	// alpha - склонение Солнца или Луны в градусах
	// день в году, увы, просто перемножение месяца на число дней в месяце
	// приближенное вычисление.

	static Vector3 CalculateDirection (float cos_alpha, float sin_alpha, int month, int day, float tm, float rotation)
	{
		// Worked example: month 3, day 20 gives 30 degrees, sin(30°) = 0.5, so the declination is
		// 11.25 degrees.
		float von = (month * 30 + day - 80) * Mathf.Deg2Rad;
		float sin_dur = Mathf.Sin (tm), cos_dur = Mathf.Cos (tm);		// синус и косинус долготы
		float sin_delta = Mathf.Sin (22.5f * Mathf.Deg2Rad * Mathf.Sin (von));	// sin(дельта) - синус склонения солнца
		Vector3 v;
		v.x = sin_dur;
		v.y = -(cos_dur * cos_alpha + sin_delta * sin_alpha);
		v.z = sin_delta * cos_alpha - cos_dur * sin_alpha;

		// применений вращения
		rotation *= -Mathf.Deg2Rad;
		// Rotates the x and y components about the z axis by minus the rotation angle, then
		// normalises the vector.
		float cosf = Mathf.Cos (rotation);
		float sinf = Mathf.Sin (rotation);
		sin_dur = v.x;							// старое значение v.x
		cos_dur = v.y;							// старое значение v.y
		v.x = sin_dur * cosf - cos_dur * sinf;
		v.y = sin_dur * sinf + cos_dur * cosf;
		v.Normalize ();
		return v;

	}
	private void SetAstronomic (int Declin, int Month, int Day, float TimeOfDay, float Rotation)
	{
		// учитываем угол наклона земной оси
		float a = (90 - Declin) * Mathf.Deg2Rad;
		// Declin 90 gives a = 0, so cos_alpha = 1 and sin_alpha = 0.
		float cos_alpha = Mathf.Cos (a), sin_alpha = Mathf.Sin (a);

		// направление на солнце
		float tm = 2.0f * Mathf.PI * TimeOfDay / 24;
		// tm is the time of day as an angle: 6 hours gives π/2 and 12 hours gives π.
		ToSun = CalculateDirection (cos_alpha, sin_alpha, Month, Day, tm, Rotation);// хитрая формула :-)
		FromSun = -ToSun;

		// приближенный расчет луны
		float q = (Month * 30 + Day) / 29.53f - Mathf.Floor ((Month * 30 + Day) / 29.53f); 		// отрезок доли таблицы дней луны
		tm = 2.0f * Mathf.PI * (-q + TimeOfDay / 24);				// Фаза луны
		ToMoon = CalculateDirection (cos_alpha, sin_alpha, Month, Day, tm, Rotation);
		bool Sunny = true;	// безлунная ночь или не безлунная

		// вычисление яркости освещения
		float Moon = 1.0f - 2.0f * Mathf.Abs (q - 0.5f);
		// Moon peaks at 1 when q = 0.5 and falls to 0 at q = 0 or 1. The value d ramps from 0 at
		// moon z 0.1 up to 1 at about z 0.243.
		float d = (ToMoon.z - 0.1f) * 7.0f;
		if (d < 0.0f)
			d = 0.0f;
		if (d > 1.0f)
			d = 1.0f;
		// The brightness floor is −1, rising to at most −0.88 when Moon = 1 and d = 1.
		float Dmin = -1.0f + 0.15f * (Moon - 0.2f) * d;
		// Brightness reaches 1 once the sun's z is 0.14 or more.
		Bright = (ToSun.z + 0.11f) * 4.0f;
		if (Bright >= 1.0f)
		{
			Bright = 1.0f;
		}
		else
			if (Bright <= Dmin)
			{
				// The moon becomes the light source only when brightness hits the floor, the moon
				// is higher than z 0.1, and Moon exceeds 0.2.
				if (ToMoon.z > 0.1f && Moon > 0.2f)
					Sunny = false;
				Bright = Dmin;
			}		
	
		// Adjust for 3DMax lights
		Bright = Bright * 0.5f + 0.5f;
	
		// Bright is now in [0, 1]. At 1, FullLight is 1.45, Diffuze and Specular are 1, and
		// Ambient is 0.45.
		float FullLight = 0.2f + Bright * 1.25f;
		Diffuze = 0.05f + Bright * 0.95f;
		Specular = 0.4f + Bright * 0.6f;
		Ambient = FullLight - Diffuze;

		if (Sunny)
		{
			Color = Color.white;
			// The sun is tinted near the horizon, where |z| is below 0.25. At z = 0 the colour is
			// (1, 0.4, 0.3).
			float a2= 1.0f - Mathf.Abs (ToSun.z) * 4.0f;
			if (a2 > 0.0f)
			{
				Color.g = 1.0f - 0.6f * a2;
				Color.b = 1.0f - 0.7f * a2;
			}

			ToLight = ToSun;
			// When the sun is below the horizon, the light direction is flattened onto it.
			if (ToSun.z < 0.0f)
			{
				ToLight.z = 0.0f;
				ToLight.Normalize ();
			}

		}
		else
		{
			Color.r = 0.7f * Moon;
			Color.g = Color.b = Moon;
			ToLight = ToMoon;
		}
		// The colour is scaled by the diffuse term.
		Color = Color * Diffuze;
		
		//Convert coordinate
		ToSun = Correct (ToSun);
		ToMoon = Correct (ToMoon);
		FromSun = Correct (FromSun);
		ToLight = Correct (ToLight);
	}

	static Vector3 Correct (Vector3 value)
	{
		// Maps (x, y, z) to (−x, z, y), so the z-up vectors become y-up.
		return new Vector3 (-value.x, value.z, value.y);
	}
}
}
