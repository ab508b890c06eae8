/*
 * Keeps the registered accounts and an optional anonymous root behind one lock and checks
 * credentials against them. Adding either kind makes the root path absolute and creates the
 * directory if absent. ValidateUser prefers an exact registered match. Failing that, it admits the
 * name anonymous with any password when an anonymous root is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SharpFtpServer.Properties;

namespace SharpFtpServer.Internal
{
	internal sealed class FtpUserStore
	{
		private readonly object lockObject = new object();
		private readonly List<FtpUser> users = new List<FtpUser>();
		private FtpUser anonymousUser;

		public void AddUser(string username, string password, string rootDirectoryPath)
		{
			// Blank or whitespace-only values are rejected with ArgumentNullException, not only
			// null ones.
			if (string.IsNullOrWhiteSpace(username))
				throw new ArgumentNullException(nameof(username));

			if (string.IsNullOrWhiteSpace(password))
				throw new ArgumentNullException(nameof(password));

			if (string.IsNullOrWhiteSpace(rootDirectoryPath))
				throw new ArgumentNullException(nameof(rootDirectoryPath));

			lock (lockObject)
			{
				// Names are compared case-sensitively, so Bob and bob can both be registered.
				if (users.Any(user => string.Equals(user.Username, username, StringComparison.Ordinal)))
					throw new ArgumentException(string.Format(Resources.UserExists, username));

				rootDirectoryPath = Path.GetFullPath(rootDirectoryPath);

				if (!Directory.Exists(rootDirectoryPath))
					Directory.CreateDirectory(rootDirectoryPath);

				users.Add(new FtpUser
				{
					Password = password,
					RootDirectory = rootDirectoryPath,
					Username = username,
					IsAnonymous = false
				});
			}
		}

		public void AddAnonymousFtpUser(string rootDirectoryPath)
		{
			if (string.IsNullOrWhiteSpace(rootDirectoryPath))
				throw new ArgumentNullException(nameof(rootDirectoryPath));

			lock (lockObject)
			{
				rootDirectoryPath = Path.GetFullPath(rootDirectoryPath);

				if (!Directory.Exists(rootDirectoryPath))
					Directory.CreateDirectory(rootDirectoryPath);

				// This replaces any earlier anonymous root, so only the latest call takes effect.
				anonymousUser = new FtpUser
				{
					RootDirectory = rootDirectoryPath,
					IsAnonymous = true
				};
			}
		}

		public FtpUser ValidateUser(string username, string password)
		{
			lock (lockObject)
			{
				// Both name and password must match exactly; a wrong password falls through to the
				// anonymous check and then to null.
				var user = users.Find(u =>
					string.Equals(u.Password, password, StringComparison.Ordinal)
					&& string.Equals(u.Username, username, StringComparison.Ordinal));

				if (user != null)
					return user;

				if (anonymousUser != null && string.Equals(username, "anonymous", StringComparison.Ordinal))
				{
					// Return a new instance with the provided password
					// since RootDirectory is the same for all anonymous users
					// we don't need a separate one for each.
					return new FtpUser
					{
						IsAnonymous = true,
						RootDirectory = anonymousUser.RootDirectory,
						Password = password,
						Username = username
					};
				}
			}

			return null;
		}
	}
}
