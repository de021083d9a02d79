/*
 * Supplies AWS SDK credentials that start from a given set of session keys and are renewed through
 * a user object. The SDK base class holds the current state and calls GenerateNewCredentials when
 * it needs new ones. This class answers by asking currentUser for fresh access data and setting a
 * local expiry.
 */
using System;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using LitJson;

namespace amazon.lib
{

	/// <summary>
	/// Refreshing Session AWS credentials is the recommended option for working with AWS where the application is also managing the underlying 
	/// session and can provide new credentials.
	/// </summary>
	internal class RefreshingSessionAWSCredentials : Amazon.Runtime.RefreshingAWSCredentials
	{
		/// <summary>
		/// Source of renewed credentials. It is not checked for null here, so a null user only
		/// fails when a refresh runs.
		/// </summary>
		private User currentUser;

		/// <summary>
		/// <para>Initializes a new instance of the RefreshingSessionAWSCredentials class.</para>
		/// </summary>
		/// <param name="awsAccessKeyId">The unique identifier of your session identity.</param>
		/// <param name="awsSecretAccessKey">The secret key used to encrypt your request.</param>
		/// <param name="token">The session token describing the session being used.</param>
		/// <param name="expiration">A System.DateTime describing the expiration time of the current session credentials.</param>
		/// <exception cref="System.ArgumentNullException">
		/// <para>awsAccessKeyId is null</para>
		/// <para>awsSecretAccessKey is null</para>
		/// <para>token is null</para>
		/// </exception>
		public RefreshingSessionAWSCredentials(User currentUser, string awsAccessKeyId, string awsSecretAccessKey, string token, DateTime expiration)
		{
			// IsNullOrEmpty means empty strings are rejected too, with the same
			// ArgumentNullException.
			if (string.IsNullOrEmpty(awsAccessKeyId)) throw new ArgumentNullException("awsAccessKeyId");
			if (string.IsNullOrEmpty(awsSecretAccessKey)) throw new ArgumentNullException("awsSecretAccessKey");
			if (string.IsNullOrEmpty(token)) throw new ArgumentNullException("token");
			this.currentUser = currentUser;
			// Seeds the base class state, so requests use the supplied keys until expiration.
			currentState = new CredentialsRefreshState(
				credentials: new ImmutableCredentials(awsAccessKeyId, awsSecretAccessKey, token),
				expiration: expiration
				);
		}

		/// <summary>
		/// Retrieve a new set of credentials for the session token.
		/// </summary>
		/// <returns></returns>
		protected override CredentialsRefreshState GenerateNewCredentials()
		{
			JsonData cred = null;
			// cred starts null and is filled through the ref parameter. The three keys read below
			// must then be present in it.
			currentUser.projectGetAccess(ref cred);

			string accessKey = (string)cred["AccessKeyId"];
			string secret = (string)cred["SecretAccessKey"];
			string token = (string)cred["SessionToken"];
			// The expiry is set locally from the configured lifetime in minutes, counted from now
			// in UTC, rather than read from the returned data.
			var expiration = DateTime.UtcNow.AddMinutes(S3Sample.settings.TokenLifeTimeMinutes);

			return new CredentialsRefreshState(
				credentials: new ImmutableCredentials(accessKey, secret, token),
				expiration: expiration
				);
		}
	}
}
