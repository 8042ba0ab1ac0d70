// Stand-in for the service's Excel module.
