// The AngularJS application of every page. The pages print their values into the global
// manicTime, which templates read as manicTime.
angular.module('app', [])
    .run(['$rootScope', '$window', function ($rootScope, $window) {
        $rootScope.manicTime = $window.manicTime;
    }]);
