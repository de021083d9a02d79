/*
 * Attribute holding one read-only flag, set through its constructor.
 */
using System;
using UnityEngine;

class AutoCreateGameObjectAttribute : Attribute {
	private bool autoCreate;
	
	public AutoCreateGameObjectAttribute( bool autoCreateObject ) {
		autoCreate = autoCreateObject;
	}
	
	public bool AutoCreate {
		get { return autoCreate; }
	}
}
