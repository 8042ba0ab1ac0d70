// Stand-in for the service's store module.
